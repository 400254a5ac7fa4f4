// Hand-written FlatBuffers accessors for the VST link wire format (flatc 25.2.10 layout);
// the tree holds no .fbs schema, so the tables follow the calls in SessionChannel and RalbenorSync.

using global::Google.FlatBuffers;

namespace RalbenorVstIpc;

/// <summary>
/// View over a program entry made of a one-byte index and a name; it is read as an element of
/// SnapshotMsg.Programs.
/// </summary>
public struct ProgramDef : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public static ProgramDef GetRootAsProgramDef(ByteBuffer _bb) { return GetRootAsProgramDef(_bb, new ProgramDef()); }
    public static ProgramDef GetRootAsProgramDef(ByteBuffer _bb, ProgramDef obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public ProgramDef __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// Index is a single byte, so it runs from 0 to 255; an absent field reads as 0.
    /// </summary>
    public byte Index { get { int o = __p.__offset(4); return o != 0 ? __p.bb.Get(o + __p.bb_pos) : (byte)0; } }
    /// <summary>
    /// Name reads back as null when it was not written.
    /// </summary>
    public string Name { get { int o = __p.__offset(6); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }

    public static Offset<ProgramDef> CreateProgramDef(FlatBufferBuilder builder,
        byte index = (byte)0,
        StringOffset nameOffset = default(StringOffset))
    {
        // The name string must be built before StartTable; its 4-byte offset is added before the
        // index byte for alignment.
        builder.StartTable(2);
        ProgramDef.AddName(builder, nameOffset);
        ProgramDef.AddIndex(builder, index);
        return ProgramDef.EndProgramDef(builder);
    }

    public static void StartProgramDef(FlatBufferBuilder builder) { builder.StartTable(2); }
    /// <summary>
    /// An index of 0 equals the default and is not written, so it reads back the same as an absent
    /// index.
    /// </summary>
    public static void AddIndex(FlatBufferBuilder builder, byte index) { builder.AddByte(0, index, 0); }
    public static void AddName(FlatBufferBuilder builder, StringOffset nameOffset) { builder.AddOffset(1, nameOffset.Value, 0); }
    public static Offset<ProgramDef> EndProgramDef(FlatBufferBuilder builder) { int o = builder.EndTable(); return new Offset<ProgramDef>(o); }
}
