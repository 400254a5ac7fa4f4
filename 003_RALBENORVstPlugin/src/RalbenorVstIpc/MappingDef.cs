// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// View over a small mapping table made of two ushorts and a uint; it is nested in
/// MappingChangedMsg and is an element type of SnapshotMsg.Mappings.
/// </summary>
public struct MappingDef : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static MappingDef GetRootAsMappingDef(ByteBuffer _bb) { return GetRootAsMappingDef(_bb, new MappingDef()); }
    public static MappingDef GetRootAsMappingDef(ByteBuffer _bb, MappingDef obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public MappingDef __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// All three fields default to 0, and the Add methods do not write a 0, so a zero id or
    /// revision cannot be told apart from an absent one.
    /// </summary>
    public ushort FaderIndex { get { int o = __p.__offset(4); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public ushort VstParamId { get { int o = __p.__offset(6); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public uint Revision { get { int o = __p.__offset(8); return o != 0 ? __p.bb.GetUint(o + __p.bb_pos) : (uint)0; } }

    public static Offset<MappingDef> CreateMappingDef(FlatBufferBuilder builder,
        ushort faderIndex = (ushort)0,
        ushort vstParamId = (ushort)0,
        uint revision = (uint)0)
    {
        // Revision (4 bytes) is added before the two ushorts so the table needs no padding between
        // them; the slot numbers, not this order, decide which getter reads which value.
        builder.StartTable(3);
        MappingDef.AddRevision(builder, revision);
        MappingDef.AddFaderIndex(builder, faderIndex);
        MappingDef.AddVstParamId(builder, vstParamId);
        return MappingDef.EndMappingDef(builder);
    }

    public static void StartMappingDef(FlatBufferBuilder builder) { builder.StartTable(3); }
    /// <summary>
    /// Slots 0, 1 and 2 map to getter vtable offsets 4, 6 and 8; changing one side without the
    /// other makes the reads return the wrong field.
    /// </summary>
    public static void AddFaderIndex(FlatBufferBuilder builder, ushort faderIndex) { builder.AddUshort(0, faderIndex, 0); }
    public static void AddVstParamId(FlatBufferBuilder builder, ushort vstParamId) { builder.AddUshort(1, vstParamId, 0); }
    public static void AddRevision(FlatBufferBuilder builder, uint revision) { builder.AddUint(2, revision, 0); }
    public static Offset<MappingDef> EndMappingDef(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<MappingDef>(o); }
}
