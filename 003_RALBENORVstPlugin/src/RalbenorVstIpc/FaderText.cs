// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// Read-only view over one table in a FlatBuffers buffer: it keeps only the buffer and the table's
/// position, so each getter reads bytes in place and nothing is copied out until a string is
/// decoded.
/// </summary>
public struct FaderText : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static FaderText GetRootAsFaderText(ByteBuffer _bb) { return GetRootAsFaderText(_bb, new FaderText()); }
    /// <summary>
    /// The root table is found by reading the 4-byte offset stored at the buffer's current Position
    /// and adding that Position; for example, Position 16 holding 12 puts the table at 28.
    /// </summary>
    public static FaderText GetRootAsFaderText(ByteBuffer _bb, FaderText obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public FaderText __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public ushort FaderId { get { int o = __p.__offset(4); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    /// <summary>
    /// Text sits at vtable offset 6, which is 4 plus 2 times slot 1, the slot AddText writes; it
    /// reads back as null when the field was not written.
    /// </summary>
    public string Text { get { int o = __p.__offset(6); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }

    public static Offset<FaderText> CreateFaderText(FlatBufferBuilder builder,
        ushort faderId = (ushort)0,
        StringOffset textOffset = default(StringOffset))
    {
        // The text string must already be created in this builder, because the builder cannot
        // write a string while this table is open.
        builder.StartTable(2);
        FaderText.AddText(builder, textOffset);
        FaderText.AddFaderId(builder, faderId);
        return FaderText.EndFaderText(builder);
    }

    public static void StartFaderText(FlatBufferBuilder builder) { builder.StartTable(2); }
    public static void AddFaderId(FlatBufferBuilder builder, ushort faderId) { builder.AddUshort(0, faderId, 0); }
    public static void AddText(FlatBufferBuilder builder, StringOffset textOffset) { builder.AddOffset(1, textOffset.Value, 0); }
    public static Offset<FaderText> EndFaderText(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<FaderText>(o); }
}
