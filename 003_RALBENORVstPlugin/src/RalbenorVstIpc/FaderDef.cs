// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// Reader and builder for one fader entry with five fields: Index, Name, VstId, DmxAddress and
/// FixtureIndex. They occupy vtable slots 0 to 4, which are vtable bytes 4 to 12.
/// </summary>
public struct FaderDef : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static FaderDef GetRootAsFaderDef(ByteBuffer _bb) { return GetRootAsFaderDef(_bb, new FaderDef()); }
    public static FaderDef GetRootAsFaderDef(ByteBuffer _bb, FaderDef obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public FaderDef __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// Every scalar property returns 0 when its slot is empty. A written 0 is stored that way too,
    /// because each Add method passes 0 as the default and the builder skips values equal to it.
    /// </summary>
    public ushort Index { get { int o = __p.__offset(4); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public string Name { get { int o = __p.__offset(6); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
    public ushort VstId { get { int o = __p.__offset(8); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public ushort DmxAddress { get { int o = __p.__offset(10); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    /// <summary>
    /// The only signed field. Negative values are stored and read back as written, and only 0 is
    /// treated as absent.
    /// </summary>
    public short FixtureIndex { get { int o = __p.__offset(12); return o != 0 ? __p.bb.GetShort(o + __p.bb_pos) : (short)0; } }

    public static Offset<FaderDef> CreateFaderDef(FlatBufferBuilder builder,
        ushort index = (ushort)0,
        StringOffset nameOffset = default(StringOffset),
        ushort vstId = (ushort)0,
        ushort dmxAddress = (ushort)0,
        short fixtureIndex = (short)0)
    {
        // Reserves all five slots even if some stay at default. The name string must already be in
        // the buffer, since strings cannot be created while the table is open.
        builder.StartTable(5);
        // The 4-byte string offset is added first, then the three ushorts and the short, which
        // keeps alignment padding low. Each field's slot is fixed by its Add method, not by call
        // order.
        FaderDef.AddName(builder, nameOffset);
        FaderDef.AddIndex(builder, index);
        FaderDef.AddVstId(builder, vstId);
        FaderDef.AddDmxAddress(builder, dmxAddress);
        FaderDef.AddFixtureIndex(builder, fixtureIndex);
        return FaderDef.EndFaderDef(builder);
    }

    public static void StartFaderDef(FlatBufferBuilder builder) { builder.StartTable(5); }
    public static void AddIndex(FlatBufferBuilder builder, ushort index) { builder.AddUshort(0, index, 0); }
    public static void AddName(FlatBufferBuilder builder, StringOffset nameOffset) { builder.AddOffset(1, nameOffset.Value, 0); }
    public static void AddVstId(FlatBufferBuilder builder, ushort vstId) { builder.AddUshort(2, vstId, 0); }
    public static void AddDmxAddress(FlatBufferBuilder builder, ushort dmxAddress) { builder.AddUshort(3, dmxAddress, 0); }
    public static void AddFixtureIndex(FlatBufferBuilder builder, short fixtureIndex) { builder.AddShort(4, fixtureIndex, 0); }
    public static Offset<FaderDef> EndFaderDef(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<FaderDef>(o); }
}
