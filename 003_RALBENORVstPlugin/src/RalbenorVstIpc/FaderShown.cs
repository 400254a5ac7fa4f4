// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

public struct FaderShown : IFlatbufferObject
{
    private Struct __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public void __init(int _i, ByteBuffer _bb) { __p = new Struct(_i, _bb); }
    public FaderShown __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public ushort FaderId { get { return __p.bb.GetUshort(__p.bb_pos + 0); } }
    public byte PlaySide { get { return __p.bb.Get(__p.bb_pos + 2); } }
    public FaderLook Look { get { return (FaderLook)__p.bb.Get(__p.bb_pos + 3); } }

    public static Offset<FaderShown> CreateFaderShown(FlatBufferBuilder builder, ushort FaderId, byte PlaySide, FaderLook Look)
    {
        builder.Prep(2, 4);
        builder.PutByte((byte)Look);
        builder.PutByte(PlaySide);
        builder.PutUshort(FaderId);
        return new Offset<FaderShown>(builder.Offset);
    }
}
