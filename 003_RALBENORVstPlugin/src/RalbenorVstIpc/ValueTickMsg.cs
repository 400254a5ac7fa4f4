// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// Wraps one table of the link wire format; __p holds the buffer and the table's start position.
/// </summary>
public struct ValueTickMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static ValueTickMsg GetRootAsValueTickMsg(ByteBuffer _bb) { return GetRootAsValueTickMsg(_bb, new ValueTickMsg()); }
    /// <summary>
    /// The int at the buffer's current position is a relative offset to the root table, so adding
    /// Position gives the table's absolute start.
    /// </summary>
    public static ValueTickMsg GetRootAsValueTickMsg(ByteBuffer _bb, ValueTickMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public ValueTickMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// Vtable slot 4 is field 0. The builder skips a value equal to its default of 0, so a tick of
    /// 0 is never stored and reads back through the absent-field branch as 0.
    /// </summary>
    public ulong Tick { get { int o = __p.__offset(4); return o != 0 ? __p.bb.GetUlong(o + __p.bb_pos) : (ulong)0; } }
    public int UpdatesLength { get { int o = __p.__offset(6); return o != 0 ? __p.__vector_len(o) : 0; } }
    /// <summary>
    /// Elements are inline 4-byte structs, so element j starts 4*j bytes into the vector. Returns
    /// null when the vector is absent, and j must stay below UpdatesLength.
    /// </summary>
    public UpdateFader? Updates(int j) { int o = __p.__offset(6); return o != 0 ? (UpdateFader?)(new UpdateFader()).__assign(__p.__vector(o) + j * 4, __p.bb) : null; }

    /// <summary>
    /// The updates vector has to be finished before this call, because a table can't be started
    /// while a vector is open. The default offset of 0 leaves the field out, so UpdatesLength reads
    /// 0.
    /// </summary>
    public static Offset<ValueTickMsg> CreateValueTickMsg(FlatBufferBuilder builder,
        ulong tick = (ulong)0,
        VectorOffset updatesOffset = default(VectorOffset))
    {
        builder.StartTable(2);
        ValueTickMsg.AddTick(builder, tick);
        ValueTickMsg.AddUpdates(builder, updatesOffset);
        return ValueTickMsg.EndValueTickMsg(builder);
    }

    public static void StartValueTickMsg(FlatBufferBuilder builder) { builder.StartTable(2); }
    public static void AddTick(FlatBufferBuilder builder, ulong tick) { builder.AddUlong(0, tick, 0); }
    public static void AddUpdates(FlatBufferBuilder builder, VectorOffset updatesOffset) { builder.AddOffset(1, updatesOffset.Value, 0); }
    /// <summary>
    /// Opens a vector of 4-byte elements aligned to 2. The caller writes the UpdateFader structs
    /// and ends the vector before StartValueTickMsg.
    /// </summary>
    public static void StartUpdatesVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 2); }
    public static Offset<ValueTickMsg> EndValueTickMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<ValueTickMsg>(o); }
}
