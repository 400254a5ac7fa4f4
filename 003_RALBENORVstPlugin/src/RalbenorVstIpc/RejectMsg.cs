// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// View over a rejection made of a one-byte reason code and optional detail text.
/// </summary>
public struct RejectMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static RejectMsg GetRootAsRejectMsg(ByteBuffer _bb) { return GetRootAsRejectMsg(_bb, new RejectMsg()); }
    public static RejectMsg GetRootAsRejectMsg(ByteBuffer _bb, RejectMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public RejectMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// When the reason byte is absent, the getter returns RejectReason.VersionIncompatible directly
    /// instead of casting 0.
    /// </summary>
    public RejectReason Reason { get { int o = __p.__offset(4); return o != 0 ? (RejectReason)__p.bb.Get(o + __p.bb_pos) : RejectReason.VersionIncompatible; } }
    /// <summary>
    /// Detail reads back as null when it was not written.
    /// </summary>
    public string Detail { get { int o = __p.__offset(6); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }

    public static Offset<RejectMsg> CreateRejectMsg(FlatBufferBuilder builder,
        RejectReason reason = RejectReason.VersionIncompatible,
        StringOffset detailOffset = default(StringOffset))
    {
        // Detail must be created before StartTable; its 4-byte offset goes in before the reason
        // byte so the byte does not force padding.
        builder.StartTable(2);
        RejectMsg.AddDetail(builder, detailOffset);
        RejectMsg.AddReason(builder, reason);
        return RejectMsg.EndRejectMsg(builder);
    }

    public static void StartRejectMsg(FlatBufferBuilder builder) { builder.StartTable(2); }
    /// <summary>
    /// A reason whose byte value is 0 is left out by the writer, so on reading, the Reason getter
    /// returns RejectReason.VersionIncompatible in its place.
    /// </summary>
    public static void AddReason(FlatBufferBuilder builder, RejectReason reason) { builder.AddByte(0, (byte)reason, 0); }
    public static void AddDetail(FlatBufferBuilder builder, StringOffset detailOffset) { builder.AddOffset(1, detailOffset.Value, 0); }
    public static Offset<RejectMsg> EndRejectMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<RejectMsg>(o); }
}
