// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// View over the handshake table: protocol numbers, client name, last session id, last structural
/// version, a list of capability strings and a plugin source id.
/// </summary>
public struct HelloMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static HelloMsg GetRootAsHelloMsg(ByteBuffer _bb) { return GetRootAsHelloMsg(_bb, new HelloMsg()); }
    public static HelloMsg GetRootAsHelloMsg(ByteBuffer _bb, HelloMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public HelloMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// A protocol number of 0 equals the default and is not written, so an unset version and a zero
    /// version read back the same.
    /// </summary>
    public ushort ProtoMajor { get { int o = __p.__offset(4); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public ushort ProtoMinor { get { int o = __p.__offset(6); return o != 0 ? __p.bb.GetUshort(o + __p.bb_pos) : (ushort)0; } }
    public string ClientName { get { int o = __p.__offset(8); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
    public string LastSessionId { get { int o = __p.__offset(10); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
    /// <summary>
    /// LastStructuralVersion is the only 8-byte field; an absent value and a zero value both read
    /// as 0, because the writer drops any value equal to its default.
    /// </summary>
    public ulong LastStructuralVersion { get { int o = __p.__offset(12); return o != 0 ? __p.bb.GetUlong(o + __p.bb_pos) : (ulong)0; } }
    public int CapabilitiesLength { get { int o = __p.__offset(14); return o != 0 ? __p.__vector_len(o) : 0; } }
    /// <summary>
    /// Capabilities is a vector of 4-byte string offsets: element j sits at the vector start plus
    /// j*4, and __string follows that offset to the UTF-8 text; j must stay below
    /// CapabilitiesLength, which is 0 when the vector is absent.
    /// </summary>
    public string Capabilities(int j) { int o = __p.__offset(14); return o != 0 ? __p.__string(__p.__vector(o) + j * 4) : null; }
    public string PluginSourceId { get { int o = __p.__offset(16); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }

    public static Offset<HelloMsg> CreateHelloMsg(FlatBufferBuilder builder,
        ushort protoMajor = (ushort)0,
        ushort protoMinor = (ushort)0,
        StringOffset clientNameOffset = default(StringOffset),
        StringOffset lastSessionIdOffset = default(StringOffset),
        ulong lastStructuralVersion = (ulong)0,
        VectorOffset capabilitiesOffset = default(VectorOffset),
        StringOffset pluginSourceIdOffset = default(StringOffset))
    {
        // The ulong goes in first, then the four 4-byte offsets, then the two ushorts, so each
        // value lands on its natural alignment with little padding; every string and the
        // capabilities vector must be finished before StartTable.
        builder.StartTable(7);
        HelloMsg.AddLastStructuralVersion(builder, lastStructuralVersion);
        HelloMsg.AddClientName(builder, clientNameOffset);
        HelloMsg.AddLastSessionId(builder, lastSessionIdOffset);
        HelloMsg.AddCapabilities(builder, capabilitiesOffset);
        HelloMsg.AddPluginSourceId(builder, pluginSourceIdOffset);
        HelloMsg.AddProtoMajor(builder, protoMajor);
        HelloMsg.AddProtoMinor(builder, protoMinor);
        return HelloMsg.EndHelloMsg(builder);
    }

    /// <summary>
    /// This is the piecewise form of CreateHelloMsg: call StartHelloMsg, then any Add methods in
    /// any order (order only changes padding), then EndHelloMsg; a field left out reads back as its
    /// default.
    /// </summary>
    public static void StartHelloMsg(FlatBufferBuilder builder) { builder.StartTable(7); }
    public static void AddProtoMajor(FlatBufferBuilder builder, ushort protoMajor) { builder.AddUshort(0, protoMajor, 0); }
    public static void AddProtoMinor(FlatBufferBuilder builder, ushort protoMinor) { builder.AddUshort(1, protoMinor, 0); }
    public static void AddClientName(FlatBufferBuilder builder, StringOffset clientNameOffset) { builder.AddOffset(2, clientNameOffset.Value, 0); }
    public static void AddLastSessionId(FlatBufferBuilder builder, StringOffset lastSessionIdOffset) { builder.AddOffset(3, lastSessionIdOffset.Value, 0); }
    public static void AddLastStructuralVersion(FlatBufferBuilder builder, ulong lastStructuralVersion) { builder.AddUlong(4, lastStructuralVersion, 0); }
    public static void AddCapabilities(FlatBufferBuilder builder, VectorOffset capabilitiesOffset) { builder.AddOffset(5, capabilitiesOffset.Value, 0); }
    /// <summary>
    /// Each StringOffset must already exist in the same builder; they are pushed last to first so
    /// that data[0] becomes element 0.
    /// </summary>
    public static VectorOffset CreateCapabilitiesVector(FlatBufferBuilder builder, StringOffset[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
    public static void StartCapabilitiesVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
    /// <summary>
    /// PluginSourceId uses slot 6 and is read back at vtable offset 16 (4 + 2*6).
    /// </summary>
    public static void AddPluginSourceId(FlatBufferBuilder builder, StringOffset pluginSourceIdOffset) { builder.AddOffset(6, pluginSourceIdOffset.Value, 0); }
    public static Offset<HelloMsg> EndHelloMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<HelloMsg>(o); }
}
