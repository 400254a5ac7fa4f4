// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

public struct TimeInfoMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static TimeInfoMsg GetRootAsTimeInfoMsg(ByteBuffer _bb) { return GetRootAsTimeInfoMsg(_bb, new TimeInfoMsg()); }
    public static TimeInfoMsg GetRootAsTimeInfoMsg(ByteBuffer _bb, TimeInfoMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public TimeInfoMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public TimeInfo? TimeInfo { get { int o = __p.__offset(4); return o != 0 ? (TimeInfo?)(new TimeInfo()).__assign(o + __p.bb_pos, __p.bb) : null; } }

    public static void StartTimeInfoMsg(FlatBufferBuilder builder) { builder.StartTable(1); }
    public static void AddTimeInfo(FlatBufferBuilder builder, Offset<TimeInfo> timeInfoOffset) { builder.AddStruct(0, timeInfoOffset.Value, 0); }
    public static Offset<TimeInfoMsg> EndTimeInfoMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<TimeInfoMsg>(o); }
}
