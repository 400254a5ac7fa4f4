// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// View over a request that names a fader index, a VST parameter id and a revision it is based on;
/// its slots match MappingDef one for one: ushort, ushort, uint.
/// </summary>
public struct RequestSetMappingMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static RequestSetMappingMsg GetRootAsRequestSetMappingMsg(ByteBuffer _bb) { return GetRootAsRequestSetMappingMsg(_bb, new RequestSetMappingMsg()); }
    public static RequestSetMappingMsg GetRootAsRequestSetMappingMsg(ByteBuffer _bb, RequestSetMappingMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public RequestSetMappingMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// The getters read slots 0, 1 and 2 at vtable offsets 4, 6 and 8, and each returns 0 when its
    /// field is absent.
    /// </summary>
    public ushort FaderIndex { get { int o = __p.__offset(4); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public ushort VstParamId { get { int o = __p.__offset(6); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    /// <summary>
    /// A BasedOnRevision of 0 is not written, so on reading it cannot be told apart from an absent
    /// field.
    /// </summary>
    public uint BasedOnRevision { get { int o = __p.__offset(8); return o != 0 ? __p.bb.GetUint(o + __p.bb_pos) : (uint)0; } }

    public static Offset<RequestSetMappingMsg> CreateRequestSetMappingMsg(FlatBufferBuilder builder,
        ushort faderIndex = (ushort)0,
        ushort vstParamId = (ushort)0,
        uint basedOnRevision = (uint)0)
    {
        // With no strings or nested tables this can be built directly; the uint goes first and the
        // two ushorts follow so they pack without padding.
        builder.StartTable(3);
        RequestSetMappingMsg.AddBasedOnRevision(builder, basedOnRevision);
        RequestSetMappingMsg.AddFaderIndex(builder, faderIndex);
        RequestSetMappingMsg.AddVstParamId(builder, vstParamId);
        return RequestSetMappingMsg.EndRequestSetMappingMsg(builder);
    }

    /// <summary>
    /// In the piecewise form, call StartRequestSetMappingMsg, then the Add calls, then
    /// EndRequestSetMappingMsg; the Value of the result can serve as an IpcEnvelope payload offset
    /// with the matching PayloadType.
    /// </summary>
    public static void StartRequestSetMappingMsg(FlatBufferBuilder builder) { builder.StartTable(3); }
    public static void AddFaderIndex(FlatBufferBuilder builder, ushort faderIndex) { builder.AddUshort(0, faderIndex, 0); }
    public static void AddVstParamId(FlatBufferBuilder builder, ushort vstParamId) { builder.AddUshort(1, vstParamId, 0); }
    public static void AddBasedOnRevision(FlatBufferBuilder builder, uint basedOnRevision) { builder.AddUint(2, basedOnRevision, 0); }
    public static Offset<RequestSetMappingMsg> EndRequestSetMappingMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<RequestSetMappingMsg>(o); }
}
