// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

public struct UpdateFader : IFlatbufferObject
{
    private Struct __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public void __init(int _i, ByteBuffer _bb) { __p = new Struct(_i, _bb); }
    public UpdateFader __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public ushort Id { get { return __p.bb.GetUshort(__p.bb_pos + 0); } }
    public byte Value { get { return __p.bb.Get(__p.bb_pos + 2); } }
    public SourceTag Source { get { return (SourceTag)__p.bb.Get(__p.bb_pos + 3); } }

    public static Offset<UpdateFader> CreateUpdateFader(FlatBufferBuilder builder, ushort Id, byte Value, SourceTag Source)
    {
        builder.Prep(2, 4);
        builder.PutByte((byte)Source);
        builder.PutByte(Value);
        builder.PutUshort(Id);
        return new Offset<UpdateFader>(builder.Offset);
    }
}
