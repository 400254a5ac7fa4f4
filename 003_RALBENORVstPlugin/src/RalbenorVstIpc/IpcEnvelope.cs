// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// Top-level table that FinishIpcEnvelopeBuffer makes the buffer root; it holds header scalars and
/// one union payload, stored as a type byte plus an offset to the payload table.
/// </summary>
public struct IpcEnvelope : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static IpcEnvelope GetRootAsIpcEnvelope(ByteBuffer _bb) { return GetRootAsIpcEnvelope(_bb, new IpcEnvelope()); }
    public static IpcEnvelope GetRootAsIpcEnvelope(ByteBuffer _bb, IpcEnvelope obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public IpcEnvelope __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// Magic, the protocol numbers, Sequence and Flags all read as 0 when absent, and any of them
    /// written as 0 is left out of the buffer in the same way.
    /// </summary>
    public uint Magic { get { int o = __p.__offset(4); return o != 0 ? __p.bb.GetUint(o + __p.bb_pos) : (uint)0; } }
    public ushort ProtoMajor { get { int o = __p.__offset(6); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public ushort ProtoMinor { get { int o = __p.__offset(8); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public ulong Sequence { get { int o = __p.__offset(10); return o != 0 ? __p.bb.GetUlong(o + __p.bb_pos) : (ulong)0; } }
    public uint Flags { get { int o = __p.__offset(12); return o != 0 ? __p.bb.GetUint(o + __p.bb_pos) : (uint)0; } }
    /// <summary>
    /// The union type is one byte in slot 5; NONE is returned when the byte is absent, which is
    /// also what CreateIpcEnvelope leaves by default.
    /// </summary>
    public IpcPayload PayloadType { get { int o = __p.__offset(14); return o != 0 ? (IpcPayload)__p.bb.Get(o + __p.bb_pos) : IpcPayload.NONE; } }
    /// <summary>
    /// The offset in slot 6 is read as whatever table TTable names, without checking PayloadType,
    /// so callers read PayloadType first and choose the matching type; the result is null only when
    /// no payload offset was written.
    /// </summary>
    public TTable? Payload<TTable>() where TTable : struct, IFlatbufferObject { int o = __p.__offset(16); return o != 0 ? (TTable?)__p.__union<TTable>(o + __p.bb_pos) : null; }
    /// <summary>
    /// Each PayloadAs accessor takes .Value on the nullable result, so it throws
    /// InvalidOperationException when the envelope has no payload.
    /// </summary>
    public HelloMsg PayloadAsHelloMsg() { return Payload<HelloMsg>().Value; }
    public WelcomeMsg PayloadAsWelcomeMsg() { return Payload<WelcomeMsg>().Value; }
    public RejectMsg PayloadAsRejectMsg() { return Payload<RejectMsg>().Value; }
    public PingMsg PayloadAsPingMsg() { return Payload<PingMsg>().Value; }
    public PongMsg PayloadAsPongMsg() { return Payload<PongMsg>().Value; }
    public SnapshotMsg PayloadAsSnapshotMsg() { return Payload<SnapshotMsg>().Value; }
    public ValueTickMsg PayloadAsValueTickMsg() { return Payload<ValueTickMsg>().Value; }
    public TimeInfoMsg PayloadAsTimeInfoMsg() { return Payload<TimeInfoMsg>().Value; }
    public ProgramChangeMsg PayloadAsProgramChangeMsg() { return Payload<ProgramChangeMsg>().Value; }
    public RequestSetMappingMsg PayloadAsRequestSetMappingMsg() { return Payload<RequestSetMappingMsg>().Value; }
    public MappingChangedMsg PayloadAsMappingChangedMsg() { return Payload<MappingChangedMsg>().Value; }
    public FaderLookTickMsg PayloadAsFaderLookTickMsg() { return Payload<FaderLookTickMsg>().Value; }

    public static Offset<IpcEnvelope> CreateIpcEnvelope(FlatBufferBuilder builder,
        uint magic = (uint)0,
        ushort protoMajor = (ushort)0,
        ushort protoMinor = (ushort)0,
        ulong sequence = (ulong)0,
        uint flags = (uint)0,
        IpcPayload payloadType = IpcPayload.NONE,
        int payloadOffset = 0)
    {
        // The payload table must be ended before this call, because another table cannot be built
        // inside an open one; the ulong goes first, then magic, flags and the payload offset, then
        // the ushorts and the type byte.
        builder.StartTable(7);
        IpcEnvelope.AddSequence(builder, sequence);
        IpcEnvelope.AddMagic(builder, magic);
        IpcEnvelope.AddFlags(builder, flags);
        // payloadOffset is a plain int, the Value of the payload's Offset; the default 0 is not
        // written, which leaves the envelope without a payload.
        IpcEnvelope.AddPayload(builder, payloadOffset);
        IpcEnvelope.AddProtoMajor(builder, protoMajor);
        IpcEnvelope.AddProtoMinor(builder, protoMinor);
        IpcEnvelope.AddPayloadType(builder, payloadType);
        return IpcEnvelope.EndIpcEnvelope(builder);
    }

    public static void StartIpcEnvelope(FlatBufferBuilder builder) { builder.StartTable(7); }
    public static void AddMagic(FlatBufferBuilder builder, uint magic) { builder.AddUint(0, magic, 0); }
    public static void AddProtoMajor(FlatBufferBuilder builder, ushort protoMajor) { builder.AddUshort(1, protoMajor, 0); }
    public static void AddProtoMinor(FlatBufferBuilder builder, ushort protoMinor) { builder.AddUshort(2, protoMinor, 0); }
    public static void AddSequence(FlatBufferBuilder builder, ulong sequence) { builder.AddUlong(3, sequence, 0); }
    public static void AddFlags(FlatBufferBuilder builder, uint flags) { builder.AddUint(4, flags, 0); }
    public static void AddPayloadType(FlatBufferBuilder builder, IpcPayload payloadType) { builder.AddByte(5, (byte)payloadType, 0); }
    public static void AddPayload(FlatBufferBuilder builder, int payloadOffset) { builder.AddOffset(6, payloadOffset, 0); }
    public static Offset<IpcEnvelope> EndIpcEnvelope(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<IpcEnvelope>(o); }
    /// <summary>
    /// Finish writes the root offset at the front of the finished data, which is what
    /// GetRootAsIpcEnvelope reads back from Position; no file identifier is written.
    /// </summary>
    public static void FinishIpcEnvelopeBuffer(FlatBufferBuilder builder, Offset<IpcEnvelope> offset) { builder.Finish(offset.Value); }
}
