/*
 * Turns raw frames from an ITransport into typed protocol messages, and typed sends back into
 * frames. Each incoming frame is parsed as an IpcEnvelope and checked for the magic value and the
 * major protocol version. It is then routed by payload type to one of the public handler fields,
 * except pings, which are answered here. Each Send method builds its payload in a fresh
 * FlatBufferBuilder and passes the builder and payload offset to SendEnvelopeAsync. That method
 * stamps a sequence number, wraps the payload in the envelope and hands the finished bytes to the
 * transport.
 */
using RALBENOR.Data;
using RALBENOR.Merge;
using Google.FlatBuffers;
using Serilog;
using RalbenorVstIpc;

namespace RALBENOR.VstPlugin.Ipc;

/// <summary>Sits between the framed transport and the FlatBuffers messages. Encodes / decodes <see cref="RalbenorVstIpc.IpcEnvelope"/>, assigns sequence numbers, and exposes typed events for each message kind. Doesn't own the transport — caller disposes both together.</summary>
public sealed class SessionChannel
{
    /// <summary>
    /// Must equal WireMagic.RalbenorV; frames whose envelope carries any other magic are dropped
    /// silently in OnFrame.
    /// </summary>
    const UInt32  MagicRalbenorV = 1448430917;   // mirrors RalbenorVstIpc.WireMagic.RalbenorV
    /// <summary>
    /// Not owned: the channel subscribes to its FrameReceived event but never stops or disposes it.
    /// </summary>
    readonly ITransport _transport;
    /// <summary>
    /// Decides whether a major-version mismatch also starts an automatic reject, which happens for
    /// the server role only.
    /// </summary>
    readonly Role       _role;
    /// <summary>
    /// Compared against every incoming envelope and stamped on every outgoing one; the minor
    /// version is stamped but never checked.
    /// </summary>
    readonly UInt16     _protoMajor;
    readonly UInt16     _protoMinor;

    /// <summary>
    /// Last sequence number handed out; it starts at zero, so the first counted frame carries
    /// sequence 1.
    /// </summary>
    Int64 _seqOut;

    /// <summary>
    /// Single-delegate handler slots: assigning replaces any earlier handler, and a frame whose
    /// slot is null is dropped after logging and OnAnyFrame.
    /// </summary>
    public Action<HelloMsg,      Responder>                          OnHelloReceived;
    public Action<WelcomeMsg>                                        OnWelcomeReceived;
    public Action<RejectMsg>                                         OnRejectReceived;
    public Action<SnapshotMsg>                                       OnSnapshotReceived;
    public Action<ValueTickMsg>                                      OnValueTickReceived;
    public Action<FaderLookTickMsg>                                  OnFaderLookTickReceived;
    public Action<TimeInfoMsg>                                       OnTimeInfoReceived;
    public Action<ProgramChangeMsg>                                  OnProgramChangeReceived;
    public Action<RequestSetMappingMsg>                              OnMappingRequest;
    public Action<MappingChangedMsg>                                 OnMappingChanged;
    public Action<UInt64>                                            OnPongReceived;
    /// <summary>
    /// Fires for every frame that passes the magic and version checks, before the typed handler,
    /// including pings and payload types that have no typed handler.
    /// </summary>
    public Action<UInt64, IpcPayload>                                OnAnyFrame;
    public Action<UInt16>                                            OnVersionMismatch;

    /// <summary>
    /// The defaults equal ProtocolMajor.Current and ProtocolMinor.Current.
    /// </summary>
    public SessionChannel(ITransport transport, Role role, UInt16 protoMajor = 3, UInt16 protoMinor = 3)
    {
        _transport  = transport;
        _role       = role;
        _protoMajor = protoMajor;
        _protoMinor = protoMinor;
        // Frames can arrive as soon as this runs, so handler fields should be set before the
        // transport starts delivering, or early frames reach null slots.
        _transport.FrameReceived += OnFrame;
    }
    
    private void OnFrame(ReadOnlyMemory<Byte> frame)
    {
        // Copies the frame into a new array because ByteBuffer wraps a byte array; all envelope
        // accessors then read from that copy.
        IpcEnvelope env = IpcEnvelope.GetRootAsIpcEnvelope(new ByteBuffer(frame.ToArray()));
        // Frames with a foreign magic are ignored without logging or any event.
        if (env.Magic != MagicRalbenorV)
        {
            return;
        }

        // RejectMsg is exempt so a peer's reject still reaches OnRejectReceived across a major
        // mismatch. Example: local major 3, envelope major 2 carrying a ValueTickMsg: a server
        // starts a reject, both roles raise OnVersionMismatch(2), and the payload is not
        // dispatched.
        if (env.ProtoMajor != _protoMajor && env.PayloadType != IpcPayload.RejectMsg)
        {
            // Incompatible major — server auto-rejects; client just surfaces the event.
            if (_role == Role.Server) SendRejectInternalAsync(RejectReason.VersionIncompatible, "proto_major mismatch");
            OnVersionMismatch?.Invoke(env.ProtoMajor);
            return;
        }

        // Hot-path frames (TimeInfo / ValueTick / FaderLookTick / ProgramChange) are not logged.
        if (env.PayloadType != IpcPayload.TimeInfoMsg && env.PayloadType != IpcPayload.ValueTickMsg && env.PayloadType != IpcPayload.FaderLookTickMsg && env.PayloadType != IpcPayload.ProgramChangeMsg) Log.Debug ("SessionChannel: received {Type} seq={Seq}", env.PayloadType, env.Sequence);
        OnAnyFrame?.Invoke(env.Sequence, env.PayloadType);

        switch (env.PayloadType)
        {
            case IpcPayload.HelloMsg:            OnHelloReceived             ?.Invoke(env.PayloadAsHelloMsg(),        new Responder(this)); break;
            case IpcPayload.WelcomeMsg:          OnWelcomeReceived           ?.Invoke(env.PayloadAsWelcomeMsg());          break;
            case IpcPayload.RejectMsg:           OnRejectReceived            ?.Invoke(env.PayloadAsRejectMsg());           break;
            // A ping is answered with a pong echoing its nonce; the send is started without
            // awaiting, so OnFrame returns at once.
            case IpcPayload.PingMsg:             _           = SendPongAsync(env.PayloadAsPingMsg().Nonce);                break;
            case IpcPayload.PongMsg:             OnPongReceived              ?.Invoke(env.PayloadAsPongMsg().Nonce);       break;
            case IpcPayload.SnapshotMsg:         OnSnapshotReceived          ?.Invoke(env.PayloadAsSnapshotMsg());         break;
            case IpcPayload.ValueTickMsg:        OnValueTickReceived         ?.Invoke(env.PayloadAsValueTickMsg());        break;
            case IpcPayload.FaderLookTickMsg:    OnFaderLookTickReceived     ?.Invoke(env.PayloadAsFaderLookTickMsg());    break;
            case IpcPayload.TimeInfoMsg:         OnTimeInfoReceived          ?.Invoke(env.PayloadAsTimeInfoMsg());         break;
            case IpcPayload.ProgramChangeMsg:    OnProgramChangeReceived     ?.Invoke(env.PayloadAsProgramChangeMsg());    break;
            case IpcPayload.RequestSetMappingMsg:OnMappingRequest            ?.Invoke(env.PayloadAsRequestSetMappingMsg());break;
            case IpcPayload.MappingChangedMsg:   OnMappingChanged            ?.Invoke(env.PayloadAsMappingChangedMsg());   break;
            // These types pass the checks and reach OnAnyFrame but are otherwise ignored.
            case IpcPayload.StructuralOpsMsg:
            case IpcPayload.NotifyToastMsg:
            case IpcPayload.OutputStatusMsg:
            case IpcPayload.LearnStateMsg:
            case IpcPayload.NONE:
            case IpcPayload.ByeMsg:
            default:                             break;
        }
    }

    /// <summary>
    /// Interlocked keeps numbers unique when sends run concurrently; the signed counter is
    /// reinterpreted as unsigned for the wire.
    /// </summary>
    UInt64 NextSequence() => (UInt64)Interlocked.Increment(ref _seqOut);

    // ===== Sends =====

    public async Task SendHelloAsync(String lastSession, UInt64 lastStructuralVersion, IEnumerable<String> caps, String pluginSourceId = "")
    {
        // The capacity is only a starting size; the builder grows when the strings and capability
        // vector need more.
        FlatBufferBuilder fbb = new(256);
        // All child objects are created before CreateHelloMsg opens the table, since FlatBuffers
        // cannot build a string or vector while a table is in progress.
        StringOffset      clientName  = fbb.CreateString("emuvst");
        StringOffset      lastSid     = fbb.CreateString(lastSession);
        VectorOffset      capsVec     = HelloMsg.CreateCapabilitiesVector(fbb, caps.Select(c => fbb.CreateString(c)).ToArray());
        StringOffset      srcId       = fbb.CreateString(pluginSourceId);
        // The channel's protocol version travels inside the hello payload as well as in the
        // envelope.
        Offset<HelloMsg>  hello       = RalbenorVstIpc.HelloMsg.CreateHelloMsg(fbb, _protoMajor, _protoMinor, clientName, lastSid, lastStructuralVersion, capsVec, srcId);
        await SendEnvelopeAsync(fbb, IpcPayload.HelloMsg, hello.Value).ConfigureAwait(false);
    }

    /// <summary>
    /// The peer echoes the nonce in its PongMsg, which surfaces through OnPongReceived.
    /// </summary>
    public async Task SendPingAsync(UInt64 nonce = 0)
    {
        FlatBufferBuilder fbb  = new(32);
        Offset<PingMsg>   ping = PingMsg.CreatePingMsg(fbb, nonce);
        await SendEnvelopeAsync(fbb, IpcPayload.PingMsg, ping.Value).ConfigureAwait(false);
    }

    public async Task SendPongAsync(UInt64 nonce)
    {
        FlatBufferBuilder fbb  = new(32);
        Offset<PongMsg>   pong = PongMsg.CreatePongMsg(fbb, nonce);
        await SendEnvelopeAsync(fbb, IpcPayload.PongMsg, pong.Value).ConfigureAwait(false);
    }

    public async Task SendValueTickAsync(IReadOnlyList<(UInt16 FaderIndex, Byte Value, SourceTag Source)> updates, UInt64 tick)
    {
        // The starting size grows with the update count; for example, 10 updates start at 128 + 10
        // * 8 = 208 bytes.
        FlatBufferBuilder fbb = new(128 + updates.Count * 8);
        // FlatBuffers builds vectors back-to-front, so iterate in reverse to preserve insertion order on read-back.
        ValueTickMsg.StartUpdatesVector(fbb, updates.Count);
        for (Int32 i = updates.Count - 1; i >= 0; i--)
            UpdateFader.CreateUpdateFader(fbb, updates[i].FaderIndex, updates[i].Value, updates[i].Source);
        VectorOffset updatesVec = fbb.EndVector();
        // The updates vector is finished before the table starts, because its offset is then added
        // as a field.
        ValueTickMsg.StartValueTickMsg(fbb);
        ValueTickMsg.AddTick(fbb, tick);
        ValueTickMsg.AddUpdates(fbb, updatesVec);
        Offset<ValueTickMsg> msg = ValueTickMsg.EndValueTickMsg(fbb);
        await SendEnvelopeAsync(fbb, IpcPayload.ValueTickMsg, msg.Value).ConfigureAwait(false);
    }

    /// <summary>Sends the per-fader "look" (effective mode + vst-map block) and optionally the per-fader label text.</summary>
    /// <param name="updates">(faderId, play side, effective look) tuples.</param>
    /// <param name="mapBlocks">(faderId, block) tuples; pass <see langword="null"/> when none.</param>
    /// <param name="texts">(faderId, label) tuples; pass <see langword="null"/> when none.</param>
    public async Task SendFaderLookTickAsync(IReadOnlyList<(UInt16 FaderId, Byte PlaySide, FaderLook Look)> updates, IReadOnlyList<(UInt16 FaderId, VstMapBlock Block)> mapBlocks = null, IReadOnlyList<(UInt16 FaderId, String Text)> texts = null)
    {
        // Null lists count as zero, so their vectors stay at the default offset.
        Int32 mapCount = mapBlocks?.Count ?? 0;
        Int32 textCount = texts?.Count ?? 0;
        // For example, 4 updates, no map blocks and 2 labels start at 64 + 16 + 0 + 64 = 144
        // bytes.
        FlatBufferBuilder fbb = new(64 + updates.Count * 4 + mapCount * 4 + textCount * 32);

        // Text screens first; each text slot is its own nested table.
        VectorOffset textsVec = default;
        if (textCount > 0)
        {
            // Each label string is created before its FaderText table, and the offsets array keeps
            // list order for CreateTextsVector.
            Offset<FaderText>[] textOffsets = new Offset<FaderText>[textCount];
            for (Int32 i = 0; i < textCount; i++) textOffsets[i] = FaderText.CreateFaderText(fbb, texts[i].FaderId, fbb.CreateString(texts[i].Text));
            textsVec = FaderLookTickMsg.CreateTextsVector(fbb, textOffsets);
        }
        // FlatBuffers builds vectors back-to-front, so iterate in reverse to preserve insertion order on read-back.
        FaderLookTickMsg.StartUpdatesVector(fbb, updates.Count);
        for (Int32 i = updates.Count - 1; i >= 0; i--) FaderShown.CreateFaderShown(fbb, updates[i].FaderId, updates[i].PlaySide, updates[i].Look);
        VectorOffset updatesVec = fbb.EndVector();
        VectorOffset mapVec     = default;
        if (mapCount > 0)
        {
            FaderLookTickMsg.StartMapBlocksVector(fbb, mapCount);
            // Uses the same reverse walk as the updates vector, so map blocks read back in list
            // order.
            for (Int32 i = mapCount - 1; i >= 0; i--) FaderMapBlock.CreateFaderMapBlock(fbb, mapBlocks[i].FaderId, mapBlocks[i].Block);
            mapVec = fbb.EndVector();
        }
        // Vectors left at the default offset are passed as zero and are omitted from the table.
        Offset<FaderLookTickMsg> msg = FaderLookTickMsg.CreateFaderLookTickMsg(fbb, updatesVec, mapVec, textsVec);
        await SendEnvelopeAsync(fbb, IpcPayload.FaderLookTickMsg, msg.Value).ConfigureAwait(false);
    }

    public async Task SendProgramChangeAsync(Byte program, Byte bank, SourceTag source)
    {
        FlatBufferBuilder fbb = new(32);
        ProgramChangeMsg.StartProgramChangeMsg(fbb);
        // ProgramChange is built inline between Start and End, so it is a struct stored directly
        // in the table.
        ProgramChangeMsg.AddChange(fbb, RalbenorVstIpc.ProgramChange.CreateProgramChange(fbb, program, bank, source));
        Offset<ProgramChangeMsg> msg = ProgramChangeMsg.EndProgramChangeMsg(fbb);
        await SendEnvelopeAsync(fbb, IpcPayload.ProgramChangeMsg, msg.Value).ConfigureAwait(false);
    }

    public async Task SendTimeInfoAsync(Double bpm, Double ppq, Double bar)
    {
        FlatBufferBuilder fbb = new(32);
        TimeInfoMsg.StartTimeInfoMsg(fbb);
        // This is the wire struct RalbenorVstIpc.TimeInfo, not RALBENOR.Data.TimeInfo.
        TimeInfoMsg.AddTimeInfo(fbb, RalbenorVstIpc.TimeInfo.CreateTimeInfo(fbb, bpm, ppq, bar));
        Offset<TimeInfoMsg> msg = TimeInfoMsg.EndTimeInfoMsg(fbb);
        await SendEnvelopeAsync(fbb, IpcPayload.TimeInfoMsg, msg.Value).ConfigureAwait(false);
    }

    public async Task SendRequestSetMappingAsync(UInt16 faderIndex, UInt16 vstParamId, UInt32 basedOnRevision)
    {
        FlatBufferBuilder       fbb = new(32);
        // Each call carries one fader and parameter pair, so several edits need several calls.
        Offset<RequestSetMappingMsg> msg = RequestSetMappingMsg.CreateRequestSetMappingMsg(fbb, faderIndex, vstParamId, basedOnRevision);
        await SendEnvelopeAsync(fbb, IpcPayload.RequestSetMappingMsg, msg.Value).ConfigureAwait(false);
    }

    public async Task SendMappingChangedAsync(UInt16 faderIndex, UInt16 vstParamId, UInt32 revision, Boolean accepted = true, String rejectReason = "")
    {
        FlatBufferBuilder           fbb      = new(64);
        // The mapping and reason string are created before StartMappingChangedMsg because children
        // cannot be built inside an open table.
        Offset<MappingDef>         mapping  = MappingDef.CreateMappingDef(fbb, faderIndex, vstParamId, revision);
        // An empty reason is still written as a string, so accepted messages carry an empty reason
        // rather than none.
        StringOffset                reason   = fbb.CreateString(rejectReason);
        MappingChangedMsg.StartMappingChangedMsg(fbb);
        MappingChangedMsg.AddMapping(fbb, mapping);
        MappingChangedMsg.AddAccepted(fbb, accepted);
        MappingChangedMsg.AddRejectReason(fbb, reason);
        Offset<MappingChangedMsg> msg = MappingChangedMsg.EndMappingChangedMsg(fbb);
        await SendEnvelopeAsync(fbb, IpcPayload.MappingChangedMsg, msg.Value).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller builds the SnapshotMsg in its own builder and passes the payload offset. The
    /// envelope is appended to that same builder, so it must not already be finished.
    /// </summary>
    public Task SendSnapshotAsync(FlatBufferBuilder fbb, Int32 snapOffset) => SendEnvelopeAsync(fbb, IpcPayload.SnapshotMsg, snapOffset);

    /// <summary>
    /// Passed to OnHelloReceived so a hello handler can answer with a welcome without reaching the
    /// private send methods.
    /// </summary>
    public readonly struct Responder(SessionChannel channel)
    {
        readonly SessionChannel _channel = channel;

        /// <summary>Answers a hello with a <see cref="IpcPayload.WelcomeMsg"/> carrying a fresh session id.</summary>
        public Task SendWelcomeAsync(String serverVersion, IEnumerable<String> capabilities) => _channel.SendWelcomeInternalAsync(serverVersion, capabilities);

        /// <summary>
        /// Starts the send and discards the task, returning before the welcome is written.
        /// </summary>
        public void SendWelcome(String serverVersion, IEnumerable<String> capabilities) => SendWelcomeAsync(serverVersion, capabilities);
    }

    async Task SendWelcomeInternalAsync(String serverVersion, IEnumerable<String> capabilities)
    {
        FlatBufferBuilder       fbb   = new(256);
        // Every welcome gets a new id: "sess-" plus the GUID's 32 hex digits without hyphens.
        StringOffset            sid   = fbb.CreateString("sess-" + Guid.NewGuid().ToString("N"));
        StringOffset            ver   = fbb.CreateString(serverVersion);
        // As with the hello, the strings and capability vector come before StartWelcomeMsg.
        VectorOffset            caps  = WelcomeMsg.CreateCapabilitiesVector(fbb, capabilities.Select(c => fbb.CreateString(c)).ToArray());
        WelcomeMsg.StartWelcomeMsg(fbb);
        WelcomeMsg.AddSessionId(fbb, sid);
        WelcomeMsg.AddServerVersion(fbb, ver);
        WelcomeMsg.AddCapabilities(fbb, caps);
        Offset<WelcomeMsg> msg = WelcomeMsg.EndWelcomeMsg(fbb);
        await SendEnvelopeAsync(fbb, IpcPayload.WelcomeMsg, msg.Value).ConfigureAwait(false);
    }

    /// <summary>
    /// Called only from OnFrame, for a major-version mismatch on the server.
    /// </summary>
    async Task SendRejectInternalAsync(RejectReason reason, String detail)
    {
        FlatBufferBuilder       fbb    = new(64);
        StringOffset            dOff   = fbb.CreateString(detail);
        Offset<RejectMsg>       msg    = RejectMsg.CreateRejectMsg(fbb, reason, dOff);
        await SendEnvelopeAsync(fbb, IpcPayload.RejectMsg, msg.Value).ConfigureAwait(false);
    }

    /// <summary>Synchronously produces a full reject frame (envelope + payload) with sequence 0.</summary>
    public Byte[] BuildRejectFrame(RejectReason reason, String detail)
    {
        // Builds the frame without touching the transport or the sequence counter, for a caller
        // that sends it itself.
        FlatBufferBuilder       fbb  = new(64);
        StringOffset            dOff = fbb.CreateString(detail);
        Offset<RejectMsg>       msg  = RejectMsg.CreateRejectMsg(fbb, reason, dOff);
        // NextSequence does not yield 0 until the counter wraps, so this frame stands apart from
        // counted ones.
        return FinishEnvelope(fbb, 0, IpcPayload.RejectMsg, msg.Value);
    }

    // ===== Inner send + finish =====

    internal async Task SendEnvelopeAsync(FlatBufferBuilder fbb, RalbenorVstIpc.IpcPayload payloadType, Int32 payloadOffset)
    {
        // The number is taken before logging and encoding, so the logged sequence matches the one
        // on the wire.
        UInt64 seq = NextSequence();
        // This is the same hot-path list as in OnFrame; keep both in step when message types
        // change.
        if (payloadType != IpcPayload.TimeInfoMsg && payloadType != IpcPayload.ValueTickMsg && payloadType != IpcPayload.FaderLookTickMsg && payloadType != IpcPayload.ProgramChangeMsg) Log.Debug ("SessionChannel: send {Type} seq={Seq}", payloadType, seq);
        await _transport.SendAsync(FinishEnvelope(fbb, seq, payloadType, payloadOffset)).ConfigureAwait(false);
    }

    /// <summary>
    /// Must run after the payload is complete in the same builder, because the envelope refers to
    /// the payload by offset.
    /// </summary>
    Byte[] FinishEnvelope(FlatBufferBuilder fbb, UInt64 seq, IpcPayload payloadType, Int32 payloadOffset)
    {
        IpcEnvelope.StartIpcEnvelope(fbb);
        IpcEnvelope.AddMagic(fbb, MagicRalbenorV);
        IpcEnvelope.AddProtoMajor(fbb, _protoMajor);
        IpcEnvelope.AddProtoMinor(fbb, _protoMinor);
        IpcEnvelope.AddSequence(fbb, seq);
        // No flag bits are set on any outgoing frame.
        IpcEnvelope.AddFlags(fbb, 0);
        IpcEnvelope.AddPayloadType(fbb, payloadType);
        IpcEnvelope.AddPayload     (fbb, payloadOffset);
        Offset<IpcEnvelope> envOff  = IpcEnvelope.EndIpcEnvelope(fbb);
        // Writes the root offset so that GetRootAsIpcEnvelope on the receiving side finds the
        // envelope.
        IpcEnvelope.FinishIpcEnvelopeBuffer(fbb, envOff);
        // Copies only the used bytes out of the builder's buffer, which fills from the end.
        return fbb.SizedByteArray();
    }
}
