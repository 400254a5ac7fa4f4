// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

public struct PongMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static PongMsg GetRootAsPongMsg(ByteBuffer _bb) { return GetRootAsPongMsg(_bb, new PongMsg()); }
    public static PongMsg GetRootAsPongMsg(ByteBuffer _bb, PongMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public PongMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public ulong Nonce { get { int o = __p.__offset(4); return o != 0 ? __p.bb.GetUlong(o + __p.bb_pos) : (ulong)0; } }

    public static Offset<PongMsg> CreatePongMsg(FlatBufferBuilder builder,
        ulong nonce = (ulong)0)
    {
        builder.StartTable(1);
        PongMsg.AddNonce(builder, nonce);
        return PongMsg.EndPongMsg(builder);
    }

    public static void StartPongMsg(FlatBufferBuilder builder) { builder.StartTable(1); }
    public static void AddNonce(FlatBufferBuilder builder, ulong nonce) { builder.AddUlong(0, nonce, 0); }
    public static Offset<PongMsg> EndPongMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<PongMsg>(o); }
}
