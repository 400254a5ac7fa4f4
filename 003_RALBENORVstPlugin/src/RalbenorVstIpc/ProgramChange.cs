// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

public struct ProgramChange : IFlatbufferObject
{
    private Struct __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public void __init(int _i, ByteBuffer _bb) { __p = new Struct(_i, _bb); }
    public ProgramChange __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public byte Program { get { return __p.bb.Get(__p.bb_pos + 0); } }
    public byte Bank { get { return __p.bb.Get(__p.bb_pos + 1); } }
    public SourceTag Source { get { return (SourceTag)__p.bb.Get(__p.bb_pos + 2); } }

    public static Offset<ProgramChange> CreateProgramChange(FlatBufferBuilder builder, byte Program, byte Bank, SourceTag Source)
    {
        builder.Prep(1, 3);
        builder.PutByte((byte)Source);
        builder.PutByte(Bank);
        builder.PutByte(Program);
        return new Offset<ProgramChange>(builder.Offset);
    }
}
