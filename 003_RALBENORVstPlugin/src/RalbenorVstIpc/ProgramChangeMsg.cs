// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

public struct ProgramChangeMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static ProgramChangeMsg GetRootAsProgramChangeMsg(ByteBuffer _bb) { return GetRootAsProgramChangeMsg(_bb, new ProgramChangeMsg()); }
    public static ProgramChangeMsg GetRootAsProgramChangeMsg(ByteBuffer _bb, ProgramChangeMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public ProgramChangeMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public ProgramChange? Change { get { int o = __p.__offset(4); return o != 0 ? (ProgramChange?)(new ProgramChange()).__assign(o + __p.bb_pos, __p.bb) : null; } }

    public static void StartProgramChangeMsg(FlatBufferBuilder builder) { builder.StartTable(1); }
    public static void AddChange(FlatBufferBuilder builder, Offset<ProgramChange> changeOffset) { builder.AddStruct(0, changeOffset.Value, 0); }
    public static Offset<ProgramChangeMsg> EndProgramChangeMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<ProgramChangeMsg>(o); }
}
