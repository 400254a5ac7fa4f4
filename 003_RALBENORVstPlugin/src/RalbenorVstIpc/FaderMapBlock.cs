// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

public struct FaderMapBlock : IFlatbufferObject
{
    private Struct __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public void __init(int _i, ByteBuffer _bb) { __p = new Struct(_i, _bb); }
    public FaderMapBlock __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public ushort FaderId { get { return __p.bb.GetUshort(__p.bb_pos + 0); } }
    public VstMapBlock Block { get { return (VstMapBlock)__p.bb.Get(__p.bb_pos + 2); } }

    public static Offset<FaderMapBlock> CreateFaderMapBlock(FlatBufferBuilder builder, ushort FaderId, VstMapBlock Block)
    {
        builder.Prep(2, 4);
        builder.Pad(1);
        builder.PutByte((byte)Block);
        builder.PutUshort(FaderId);
        return new Offset<FaderMapBlock>(builder.Offset);
    }
}
