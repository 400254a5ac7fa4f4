// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// View over a reply about one mapping: the nested mapping table, an accepted flag and an optional
/// reject reason string.
/// </summary>
public struct MappingChangedMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static MappingChangedMsg GetRootAsMappingChangedMsg(ByteBuffer _bb) { return GetRootAsMappingChangedMsg(_bb, new MappingChangedMsg()); }
    public static MappingChangedMsg GetRootAsMappingChangedMsg(ByteBuffer _bb, MappingChangedMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public MappingChangedMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// Mapping is a nested table: __indirect follows the 4-byte offset stored in the field to reach
    /// a MappingDef in the same buffer; the result is null when the field was not written.
    /// </summary>
    public MappingDef? Mapping { get { int o = __p.__offset(4); return o != 0 ? (MappingDef?)(new MappingDef()).__assign(__p.__indirect(o + __p.bb_pos), __p.bb) : null; } }
    /// <summary>
    /// The flag is stored as one byte and any non-zero value reads as true; AddAccepted leaves out
    /// false, so an absent field and false look the same.
    /// </summary>
    public bool Accepted { get { int o = __p.__offset(6); return o != 0 ? 0!=__p.bb.Get(o + __p.bb_pos) : false; } }
    /// <summary>
    /// RejectReason sits in slot 2 at vtable offset 8 (4 + 2*2) and is null when absent.
    /// </summary>
    public string RejectReason { get { int o = __p.__offset(8); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }

    public static Offset<MappingChangedMsg> CreateMappingChangedMsg(FlatBufferBuilder builder,
        Offset<MappingDef> mappingOffset = default(Offset<MappingDef>),
        bool accepted = false,
        StringOffset rejectReasonOffset = default(StringOffset))
    {
        // The MappingDef and the reject string must both be finished before StartTable; the two
        // 4-byte offsets go in before the one-byte bool so the bool does not force padding between
        // them.
        builder.StartTable(3);
        MappingChangedMsg.AddMapping(builder, mappingOffset);
        MappingChangedMsg.AddRejectReason(builder, rejectReasonOffset);
        MappingChangedMsg.AddAccepted(builder, accepted);
        return MappingChangedMsg.EndMappingChangedMsg(builder);
    }

    public static void StartMappingChangedMsg(FlatBufferBuilder builder) { builder.StartTable(3); }
    public static void AddMapping(FlatBufferBuilder builder, Offset<MappingDef> mappingOffset) { builder.AddOffset(0, mappingOffset.Value, 0); }
    public static void AddAccepted(FlatBufferBuilder builder, bool accepted) { builder.AddBool(1, accepted, false); }
    public static void AddRejectReason(FlatBufferBuilder builder, StringOffset rejectReasonOffset) { builder.AddOffset(2, rejectReasonOffset.Value, 0); }
    public static Offset<MappingChangedMsg> EndMappingChangedMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<MappingChangedMsg>(o); }
}
