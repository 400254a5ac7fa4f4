// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

public struct TimeInfo : IFlatbufferObject
{
    private Struct __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public void __init(int _i, ByteBuffer _bb) { __p = new Struct(_i, _bb); }
    public TimeInfo __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public double Bpm { get { return __p.bb.GetDouble(__p.bb_pos + 0); } }
    public double Ppq { get { return __p.bb.GetDouble(__p.bb_pos + 8); } }
    public double Bar { get { return __p.bb.GetDouble(__p.bb_pos + 16); } }

    public static Offset<TimeInfo> CreateTimeInfo(FlatBufferBuilder builder, double Bpm, double Ppq, double Bar)
    {
        builder.Prep(8, 24);
        builder.PutDouble(Bar);
        builder.PutDouble(Ppq);
        builder.PutDouble(Bpm);
        return new Offset<TimeInfo>(builder.Offset);
    }
}
