// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// View over a full snapshot: a show name; lists of banks, programs, fixtures, fader definitions,
/// mappings and palette colors; the active bank and program; a structural version; and a content
/// hash. All of it is read in place from one buffer.
/// </summary>
public struct SnapshotMsg : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static SnapshotMsg GetRootAsSnapshotMsg(ByteBuffer _bb) { return GetRootAsSnapshotMsg(_bb, new SnapshotMsg()); }
    public static SnapshotMsg GetRootAsSnapshotMsg(ByteBuffer _bb, SnapshotMsg obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public SnapshotMsg __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// ShowName reads back as null when it was not written.
    /// </summary>
    public string ShowName { get { int o = __p.__offset(4); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
    /// <summary>
    /// Each Length getter returns 0 when its vector was not written, so a loop bounded by it does
    /// nothing for an absent list.
    /// </summary>
    public int BanksLength { get { int o = __p.__offset(6); return o != 0 ? __p.__vector_len(o) : 0; } }
    /// <summary>
    /// Vectors of tables hold 4-byte offsets: element j is at the vector start plus j*4, and
    /// __indirect follows it to the element's table, so j=5 reads at +20; j is not range-checked.
    /// </summary>
    public BankDef? Banks(int j) { int o = __p.__offset(6); return o != 0 ? (BankDef?)(new BankDef()).__assign(__p.__indirect(__p.__vector(o) + j * 4), __p.bb) : null; }
    public int ProgramsLength { get { int o = __p.__offset(8); return o != 0 ? __p.__vector_len(o) : 0; } }
    public ProgramDef? Programs(int j) { int o = __p.__offset(8); return o != 0 ? (ProgramDef?)(new ProgramDef()).__assign(__p.__indirect(__p.__vector(o) + j * 4), __p.bb) : null; }
    public int FixturesLength { get { int o = __p.__offset(10); return o != 0 ? __p.__vector_len(o) : 0; } }
    public FixtureDef? Fixtures(int j) { int o = __p.__offset(10); return o != 0 ? (FixtureDef?)(new FixtureDef()).__assign(__p.__indirect(__p.__vector(o) + j * 4), __p.bb) : null; }
    public int FaderDefsLength { get { int o = __p.__offset(12); return o != 0 ? __p.__vector_len(o) : 0; } }
    public FaderDef? FaderDefs(int j) { int o = __p.__offset(12); return o != 0 ? (FaderDef?)(new FaderDef()).__assign(__p.__indirect(__p.__vector(o) + j * 4), __p.bb) : null; }
    public int MappingsLength { get { int o = __p.__offset(14); return o != 0 ? __p.__vector_len(o) : 0; } }
    public MappingDef? Mappings(int j) { int o = __p.__offset(14); return o != 0 ? (MappingDef?)(new MappingDef()).__assign(__p.__indirect(__p.__vector(o) + j * 4), __p.bb) : null; }
    /// <summary>
    /// ActiveBank and ActiveProgram are single bytes that read as 0 when absent; nothing in these
    /// accessors checks them against the Banks or Programs vectors.
    /// </summary>
    public byte ActiveBank { get { int o = __p.__offset(16); return o != 0 ? __p.bb.Get(o + __p.bb_pos) : (byte)0; } }
    public byte ActiveProgram { get { int o = __p.__offset(18); return o != 0 ? __p.bb.Get(o + __p.bb_pos) : (byte)0; } }
    /// <summary>
    /// StructuralVersion is the only 8-byte scalar here and reads as 0 when absent.
    /// </summary>
    public ulong StructuralVersion { get { int o = __p.__offset(20); return o != 0 ? __p.bb.GetUlong(o + __p.bb_pos) : (ulong)0; } }
    public int ContentHashLength { get { int o = __p.__offset(22); return o != 0 ? __p.__vector_len(o) : 0; } }
    /// <summary>
    /// ContentHash is a vector with 1-byte elements read one byte at a time; its length is whatever
    /// the writer stored, and 0 when absent.
    /// </summary>
    public byte ContentHash(int j) { int o = __p.__offset(22); return o != 0 ? __p.bb.Get(__p.__vector(o) + j * 1) : default(byte); }
    public int PaletteLength { get { int o = __p.__offset(24); return o != 0 ? __p.__vector_len(o) : 0; } }
    /// <summary>
    /// Palette holds LookColors structs stored inline rather than as offsets: element j starts at
    /// the vector start plus j*12, with no __indirect, so j=2 reads at +24.
    /// </summary>
    public LookColors? Palette(int j) { int o = __p.__offset(24); return o != 0 ? (LookColors?)(new LookColors()).__assign(__p.__vector(o) + j * 12, __p.bb) : null; }

    public static Offset<SnapshotMsg> CreateSnapshotMsg(FlatBufferBuilder builder,
        StringOffset showNameOffset = default(StringOffset),
        VectorOffset banksOffset = default(VectorOffset),
        VectorOffset programsOffset = default(VectorOffset),
        VectorOffset fixturesOffset = default(VectorOffset),
        VectorOffset faderDefsOffset = default(VectorOffset),
        VectorOffset mappingsOffset = default(VectorOffset),
        byte activeBank = (byte)0,
        byte activeProgram = (byte)0,
        ulong structuralVersion = (ulong)0,
        VectorOffset contentHashOffset = default(VectorOffset),
        VectorOffset paletteOffset = default(VectorOffset))
    {
        // Every string and vector must be built before StartTable because the builder cannot write
        // them while this table is open; the ulong goes first, then seven 4-byte offsets, then the
        // two bytes, so padding stays small.
        builder.StartTable(11);
        SnapshotMsg.AddStructuralVersion(builder, structuralVersion);
        SnapshotMsg.AddShowName(builder, showNameOffset);
        SnapshotMsg.AddBanks(builder, banksOffset);
        SnapshotMsg.AddPrograms(builder, programsOffset);
        SnapshotMsg.AddFixtures(builder, fixturesOffset);
        SnapshotMsg.AddFaderDefs(builder, faderDefsOffset);
        SnapshotMsg.AddMappings(builder, mappingsOffset);
        SnapshotMsg.AddContentHash(builder, contentHashOffset);
        SnapshotMsg.AddPalette(builder, paletteOffset);
        SnapshotMsg.AddActiveBank(builder, activeBank);
        SnapshotMsg.AddActiveProgram(builder, activeProgram);
        return SnapshotMsg.EndSnapshotMsg(builder);
    }

    public static void StartSnapshotMsg(FlatBufferBuilder builder) { builder.StartTable(11); }
    public static void AddShowName(FlatBufferBuilder builder, StringOffset showNameOffset) { builder.AddOffset(0, showNameOffset.Value, 0); }
    public static void AddBanks(FlatBufferBuilder builder, VectorOffset banksOffset) { builder.AddOffset(1, banksOffset.Value, 0); }
    /// <summary>
    /// Element offsets must come from tables already ended in this builder; they are pushed last to
    /// first so that data[0] is element 0.
    /// </summary>
    public static VectorOffset CreateBanksVector(FlatBufferBuilder builder, Offset<BankDef>[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
    /// <summary>
    /// The Start*Vector methods let the caller push numElems offsets itself, in reverse order, and
    /// then call builder.EndVector() to get the VectorOffset.
    /// </summary>
    public static void StartBanksVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
    public static void AddPrograms(FlatBufferBuilder builder, VectorOffset programsOffset) { builder.AddOffset(2, programsOffset.Value, 0); }
    public static VectorOffset CreateProgramsVector(FlatBufferBuilder builder, Offset<ProgramDef>[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
    public static void StartProgramsVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
    public static void AddFixtures(FlatBufferBuilder builder, VectorOffset fixturesOffset) { builder.AddOffset(3, fixturesOffset.Value, 0); }
    public static VectorOffset CreateFixturesVector(FlatBufferBuilder builder, Offset<FixtureDef>[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
    public static void StartFixturesVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
    public static void AddFaderDefs(FlatBufferBuilder builder, VectorOffset faderDefsOffset) { builder.AddOffset(4, faderDefsOffset.Value, 0); }
    public static VectorOffset CreateFaderDefsVector(FlatBufferBuilder builder, Offset<FaderDef>[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
    public static void StartFaderDefsVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
    public static void AddMappings(FlatBufferBuilder builder, VectorOffset mappingsOffset) { builder.AddOffset(5, mappingsOffset.Value, 0); }
    public static VectorOffset CreateMappingsVector(FlatBufferBuilder builder, Offset<MappingDef>[] data) { builder.StartVector(4, data.Length, 4); for (int i = data.Length - 1; i >= 0; i--) builder.AddOffset(data[i].Value); return builder.EndVector(); }
    public static void StartMappingsVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(4, numElems, 4); }
    /// <summary>
    /// A bank or program byte of 0 equals the default, is not written, and reads back as 0.
    /// </summary>
    public static void AddActiveBank(FlatBufferBuilder builder, byte activeBank) { builder.AddByte(6, activeBank, 0); }
    public static void AddActiveProgram(FlatBufferBuilder builder, byte activeProgram) { builder.AddByte(7, activeProgram, 0); }
    /// <summary>
    /// Slot 8 is read by StructuralVersion at vtable offset 20 (4 + 2*8).
    /// </summary>
    public static void AddStructuralVersion(FlatBufferBuilder builder, ulong structuralVersion) { builder.AddUlong(8, structuralVersion, 0); }
    public static void AddContentHash(FlatBufferBuilder builder, VectorOffset contentHashOffset) { builder.AddOffset(9, contentHashOffset.Value, 0); }
    /// <summary>
    /// Bytes are pushed from the end of the array so the hash keeps its byte order in the buffer;
    /// an empty array still makes a zero-length vector, which reads as length 0.
    /// </summary>
    public static VectorOffset CreateContentHashVector(FlatBufferBuilder builder, byte[] data) { builder.StartVector(1, data.Length, 1); for (int i = data.Length - 1; i >= 0; i--) builder.AddByte(data[i]); return builder.EndVector(); }
    public static void StartContentHashVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(1, numElems, 1); }
    public static void AddPalette(FlatBufferBuilder builder, VectorOffset paletteOffset) { builder.AddOffset(10, paletteOffset.Value, 0); }
    /// <summary>
    /// Palette elements are 12-byte structs aligned to 4; after this call the caller writes
    /// numElems LookColors structs from last to first and then calls builder.EndVector().
    /// </summary>
    public static void StartPaletteVector(FlatBufferBuilder builder, int numElems) { builder.StartVector(12, numElems, 4); }
    /// <summary>
    /// EndTable writes or reuses a matching vtable and returns the table's offset, whose Value can
    /// then go into an IpcEnvelope as the payload with the snapshot payload type.
    /// </summary>
    public static Offset<SnapshotMsg> EndSnapshotMsg(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<SnapshotMsg>(o); }
}
