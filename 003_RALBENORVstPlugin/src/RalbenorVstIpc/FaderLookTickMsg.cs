// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// One message made of three vectors. Updates and MapBlocks hold 4-byte structs stored inline in
/// the vector, while Texts holds offsets to separate FaderText tables.
/// </summary>
public struct FaderLookTickMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static FaderLookTickMsg GetRootAsFaderLookTickMsg(ByteBuffer _bb) { return GetRootAsFaderLookTickMsg(_bb, new FaderLookTickMsg()); }
    public static FaderLookTickMsg GetRootAsFaderLookTickMsg(ByteBuffer _bb, FaderLookTickMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public FaderLookTickMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// An absent vector reads as length 0, and its element accessor returns null, so a loop bounded
    /// by the Length property handles both cases.
    /// </summary>
    public int UpdatesLength { get { int o = __p.__offset(4); return o != 0 ? __p.__vector_len(o) : 0; } }
    /// <summary>
    /// Element j lies at the vector body start plus j × 4, with no bounds check, so j must stay
    /// below UpdatesLength. For example, j = 2 reads the struct at bytes 8 to 11 of the body.
    /// </summary>
    public FaderShown? Updates(int j) { int o = __p.__offset(4); return o != 0 ? (FaderShown?)(new FaderShown()).__assign(__p.__vector(o) + j * 4, __p.bb) : null; }
    public int MapBlocksLength { get { int o = __p.__offset(6); return o != 0 ? __p.__vector_len(o) : 0; } }
    /// <summary>
    /// Same inline layout as Updates. j must stay below MapBlocksLength.
    /// </summary>
    public FaderMapBlock? MapBlocks(int j) { int o = __p.__offset(6); return o != 0 ? (FaderMapBlock?)(new FaderMapBlock()).__assign(__p.__vector(o) + j * 4, __p.bb) : null; }
    public int TextsLength { get { int o = __p.__offset(8); return o != 0 ? __p.__vector_len(o) : 0; } }
    /// <summary>
    /// Texts elements are 4-byte offsets rather than data, so __indirect follows the one at j to
    /// the FaderText table it points at.
    /// </summary>
    public FaderText? Texts(int j) { int o = __p.__offset(8); return o != 0 ? (FaderText?)(new FaderText()).__assign(__p.__indirect(__p.__vector(o) + j * 4), __p.bb) : null; }

    public static Offset<FaderLookTickMsg> CreateFaderLookTickMsg(FlatBufferBuilder builder,
        VectorOffset updatesOffset = default(VectorOffset),
        VectorOffset mapBlocksOffset = default(VectorOffset),
        VectorOffset textsOffset = default(VectorOffset))
    {
        // All three vectors must be finished before this, because the builder cannot build a
        // vector while a table is open. A default VectorOffset leaves that field absent.
        builder.StartTable(3);
        FaderLookTickMsg.AddUpdates(builder, updatesOffset);
        FaderLookTickMsg.AddMapBlocks(builder, mapBlocksOffset);
        FaderLookTickMsg.AddTexts(builder, textsOffset);
        return FaderLookTickMsg.EndFaderLookTickMsg(builder);
    }

    public static void StartFaderLookTickMsg(FlatBufferBuilder builder) { builder.StartTable(3); }
    public static void AddUpdates(FlatBufferBuilder builder, VectorOffset updatesOffset) { builder.AddOffset(0, updatesOffset.Value, 0); }
    /// <summary>
    /// After this call the caller writes numElems FaderShown structs, last element first, then
    /// calls builder.EndVector. Each element is 4 bytes with 2-byte alignment.
    /// </summary>
    public static void StartUpdatesVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 2); }
    public static void AddMapBlocks(FlatBufferBuilder builder, VectorOffset mapBlocksOffset) { builder.AddOffset(1, mapBlocksOffset.Value, 0); }
    public static void StartMapBlocksVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 2); }
    public static void AddTexts(FlatBufferBuilder builder, VectorOffset textsOffset) { builder.AddOffset(2, textsOffset.Value, 0); }
    /// <summary>
    /// Offsets are added from the last element to the first because the builder grows backward, so
    /// data[0] ends up as element 0. Each offset is 4 bytes and 4-aligned.
    /// </summary>
    public static VectorOffset CreateTextsVector(FlatBufferBuilder builder, Offset<FaderText>[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
    /// <summary>
    /// Caller-driven variant: after this, add numElems table offsets in reverse order, then call
    /// builder.EndVector.
    /// </summary>
    public static void StartTextsVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
    public static Offset<FaderLookTickMsg> EndFaderLookTickMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<FaderLookTickMsg>(o); }
}
