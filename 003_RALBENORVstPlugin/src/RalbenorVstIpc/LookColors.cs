// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

public struct LookColors : IFlatbufferObject
{
    private Struct __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public void __init(int _i, ByteBuffer _bb) { __p = new Struct(_i, _bb); }
    public LookColors __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public uint Selected { get { return __p.bb.GetUint(__p.bb_pos + 0); } }
    public uint Unselected { get { return __p.bb.GetUint(__p.bb_pos + 4); } }
    public uint Text { get { return __p.bb.GetUint(__p.bb_pos + 8); } }

    public static Offset<LookColors> CreateLookColors(FlatBufferBuilder builder, uint Selected, uint Unselected, uint Text)
    {
        builder.Prep(4, 12);
        builder.PutUint(Text);
        builder.PutUint(Unselected);
        builder.PutUint(Selected);
        return new Offset<LookColors>(builder.Offset);
    }
}
