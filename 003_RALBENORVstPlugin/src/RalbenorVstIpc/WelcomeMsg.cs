// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

public struct WelcomeMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static WelcomeMsg GetRootAsWelcomeMsg(ByteBuffer _bb) { return GetRootAsWelcomeMsg(_bb, new WelcomeMsg()); }
    /// <summary>
    /// The int at Position is a relative offset to the root table, and adding Position gives the
    /// table's absolute start.
    /// </summary>
    public static WelcomeMsg GetRootAsWelcomeMsg(ByteBuffer _bb, WelcomeMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public WelcomeMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// A string field that was never added reads back as null, not as an empty string.
    /// </summary>
    public string SessionId { get { int o = __p.__offset(4); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
    public string ServerVersion { get { int o = __p.__offset(6); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
    public int CapabilitiesLength { get { int o = __p.__offset(8); return o != 0 ? __p.__vector_len(o) : 0; } }
    /// <summary>
    /// Each vector slot is a 4-byte offset to a string, so __string follows slot j to the text.
    /// Returns null when the vector is absent, and j must stay below CapabilitiesLength.
    /// </summary>
    public string Capabilities(int j) { int o = __p.__offset(8); return o != 0 ? __p.__string(__p.__vector(o) + j * 4) : null; }

    /// <summary>
    /// All three offsets must be built beforehand, because strings and vectors can't be created
    /// inside an open table. Any argument left at its default offset is omitted, and its getter
    /// then returns null or 0.
    /// </summary>
    public static Offset<WelcomeMsg> CreateWelcomeMsg(FlatBufferBuilder builder,
        StringOffset sessionIdOffset = default(StringOffset),
        StringOffset serverVersionOffset = default(StringOffset),
        VectorOffset capabilitiesOffset = default(VectorOffset))
    {
        builder.StartTable(3);
        WelcomeMsg.AddSessionId(builder, sessionIdOffset);
        WelcomeMsg.AddServerVersion(builder, serverVersionOffset);
        WelcomeMsg.AddCapabilities(builder, capabilitiesOffset);
        return WelcomeMsg.EndWelcomeMsg(builder);
    }

    public static void StartWelcomeMsg(FlatBufferBuilder builder) { builder.StartTable(3); }
    public static void AddSessionId(FlatBufferBuilder builder, StringOffset sessionIdOffset) { builder.AddOffset(0, sessionIdOffset.Value, 0); }
    public static void AddServerVersion(FlatBufferBuilder builder, StringOffset serverVersionOffset) { builder.AddOffset(1, serverVersionOffset.Value, 0); }
    public static void AddCapabilities(FlatBufferBuilder builder, VectorOffset capabilitiesOffset) { builder.AddOffset(2, capabilitiesOffset.Value, 0); }
    /// <summary>
    /// Offsets are added from last to first because the builder writes backwards, which leaves
    /// data[0] at index 0 when read. An empty array gives a present vector of length 0.
    /// </summary>
    public static VectorOffset CreateCapabilitiesVector(FlatBufferBuilder builder, StringOffset[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
    /// <summary>
    /// For callers that add the string offsets themselves: 4-byte elements aligned to 4, added in
    /// reverse order, then EndVector.
    /// </summary>
    public static void StartCapabilitiesVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
    public static Offset<WelcomeMsg> EndWelcomeMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<WelcomeMsg>(o); }
}
