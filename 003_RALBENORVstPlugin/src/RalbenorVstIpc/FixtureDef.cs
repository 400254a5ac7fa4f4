// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// View over one fixture entry: an index, two strings, a DMX start and end, and a vector of fader
/// indices, all read in place from the shared buffer.
/// </summary>
public struct FixtureDef : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static FixtureDef GetRootAsFixtureDef(ByteBuffer _bb) { return GetRootAsFixtureDef(_bb, new FixtureDef()); }
    public static FixtureDef GetRootAsFixtureDef(ByteBuffer _bb, FixtureDef obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public FixtureDef __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// Each getter asks the vtable for offset 4 plus 2 times its slot, so DmxStart at 10 is slot 3
    /// from AddDmxStart; a zero answer means the field was not written, and the getter returns 0 or
    /// null.
    /// </summary>
    public ushort Index { get { int o = __p.__offset(4); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public string Name { get { int o = __p.__offset(6); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
    public string Manufacturer { get { int o = __p.__offset(8); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
    public ushort DmxStart { get { int o = __p.__offset(10); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public ushort DmxEnd { get { int o = __p.__offset(12); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    /// <summary>
    /// An absent FaderIndices vector reads as length 0, so a loop bounded by this length does
    /// nothing for an absent list.
    /// </summary>
    public int FaderIndicesLength { get { int o = __p.__offset(14); return o != 0 ? __p.__vector_len(o) : 0; } }
    /// <summary>
    /// Elements are 2-byte ushorts laid out one after another, so index j reads at the vector start
    /// plus j*2, and j=3 reads at +6; j is not range-checked, so callers keep it below
    /// FaderIndicesLength.
    /// </summary>
    public ushort FaderIndices(int j) { int o = __p.__offset(14); return o != 0 ? __p.bb.GetUshort(__p.__vector(o) + j * 2) : default(ushort); }

    public static Offset<FixtureDef> CreateFixtureDef(FlatBufferBuilder builder,
        ushort index = (ushort)0,
        StringOffset nameOffset = default(StringOffset),
        StringOffset manufacturerOffset = default(StringOffset),
        ushort dmxStart = (ushort)0,
        ushort dmxEnd = (ushort)0,
        VectorOffset faderIndicesOffset = default(VectorOffset))
    {
        // Both strings and the index vector must be built before StartTable, since nothing else
        // can be written while a table is open; offsets go in before the ushorts so the 2-byte
        // values pack without padding.
        builder.StartTable(6);
        FixtureDef.AddName(builder, nameOffset);
        FixtureDef.AddManufacturer(builder, manufacturerOffset);
        FixtureDef.AddFaderIndices(builder, faderIndicesOffset);
        FixtureDef.AddIndex(builder, index);
        FixtureDef.AddDmxStart(builder, dmxStart);
        FixtureDef.AddDmxEnd(builder, dmxEnd);
        return FixtureDef.EndFixtureDef(builder);
    }

    public static void StartFixtureDef(FlatBufferBuilder builder) { builder.StartTable(6); }
    public static void AddIndex(FlatBufferBuilder builder, ushort index) { builder.AddUshort(0, index, 0); }
    public static void AddName(FlatBufferBuilder builder, StringOffset nameOffset) { builder.AddOffset(1, nameOffset.Value, 0); }
    public static void AddManufacturer(FlatBufferBuilder builder, StringOffset manufacturerOffset) { builder.AddOffset(2, manufacturerOffset.Value, 0); }
    public static void AddDmxStart(FlatBufferBuilder builder, ushort dmxStart) { builder.AddUshort(3, dmxStart, 0); }
    public static void AddDmxEnd(FlatBufferBuilder builder, ushort dmxEnd) { builder.AddUshort(4, dmxEnd, 0); }
    public static void AddFaderIndices(FlatBufferBuilder builder, VectorOffset faderIndicesOffset) { builder.AddOffset(5, faderIndicesOffset.Value, 0); }
    /// <summary>
    /// The builder grows toward lower addresses, so elements are pushed last to first to leave
    /// data[0] at the front of the vector; each value is 2 bytes with 2-byte alignment.
    /// </summary>
    public static VectorOffset CreateFaderIndicesVector(FlatBufferBuilder builder, ushort[] data) { builder.StartVector(2, data.Length, 2); for (int i = data.Length - 1; i >= 0; i--) builder.AddUshort(data[i]); return builder.EndVector(); }
    /// <summary>
    /// After this call the caller pushes numElems ushorts itself in reverse order and finishes with
    /// builder.EndVector().
    /// </summary>
    public static void StartFaderIndicesVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(2, numElems, 2); }
    public static Offset<FixtureDef> EndFixtureDef(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<FixtureDef>(o); }
}
