// Written by hand in the form flatc 25.2.10 gives (the DeviceApi.fbs schema is not in the tree):
// the tables of the RequestBody/ResponseBody unions that MessageToDevice and MessageFromDevice
// name. Their fields are not known here, so each table exposes only what a union member needs.

using global::Google.FlatBuffers;

namespace DeviceApi;

/// <summary>
/// Read-side view over one table in a FlatBuffers buffer. It stores no field data itself, only the
/// buffer and the table's position inside __p, so every property read goes back to the bytes. The
/// table has a single string field, Key, in vtable slot 0.
/// </summary>
public struct RunBootRequest : IFlatbufferObject
{
    /// <summary>
    /// Set only by __init. A default RunBootRequest has a Table with no buffer behind it, so Key
    /// must not be read until GetRootAsRunBootRequest or __assign has run.
    /// </summary>
    private Table __p;
    /// <summary>
    /// Gives callers the same buffer the view reads from. It is null until the view has been
    /// assigned.
    /// </summary>
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static RunBootRequest GetRootAsRunBootRequest(ByteBuffer _bb) { return GetRootAsRunBootRequest(_bb, new RunBootRequest()); }
    /// <summary>
    /// The four bytes at the buffer's current Position hold the root table's offset relative to
    /// that Position, and adding Position gives the absolute table start. For example, Position 8
    /// with a stored value of 12 places the table at 20. The buffer's Position itself is left
    /// unchanged.
    /// </summary>
    public static RunBootRequest GetRootAsRunBootRequest(ByteBuffer _bb, RunBootRequest obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    /// <summary>
    /// Takes an absolute table offset, not a relative one. A raw slot value passed here without
    /// first being resolved would point the view at the wrong bytes.
    /// </summary>
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    /// <summary>
    /// Because the type is a struct, obj is a copy. The caller must use the returned value, as the
    /// root readers above do, or the assigned position is lost.
    /// </summary>
    public RunBootRequest __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>The key that lets the unit enter its boot loader (its only field).</summary>
    public string? Key { get { int o = __p.__offset(4); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }

    /// <summary>
    /// Opens a table with one field slot. The builder rejects creating a string while a table is
    /// open, so the key string must be made with builder.CreateString before this call. The order
    /// is CreateString, then StartRunBootRequest, AddKey and EndRunBootRequest.
    /// </summary>
    public static void StartRunBootRequest(FlatBufferBuilder builder) { builder.StartTable(1); }
    /// <summary>
    /// Writes the string offset into slot 0, the vtable entry at byte 4 that Key and the verifier
    /// both read. A default StringOffset has Value 0, which equals the default passed here, so
    /// nothing is written and Key reads back as null.
    /// </summary>
    public static void AddKey(FlatBufferBuilder builder, StringOffset keyOffset) { builder.AddOffset(0, keyOffset.Value, 0); }
    public static Offset<DeviceApi.RunBootRequest> EndRunBootRequest(FlatBufferBuilder builder) {
      // EndTable writes the vtable and returns the table's position counted from the end of the
      // buffer. The Offset wrapper only gives that number a type, so it can be stored in a union
      // field or passed to Finish.
      int o = builder.EndTable();
      return new Offset<DeviceApi.RunBootRequest>(o);
    }
}

static public class RunBootRequestVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    // The checks run in order and stop at the first false. First the table and its vtable must lie
    // inside the buffer. Next, the Key entry, if present, must point at a string within bounds.
    // Finally, VerifyTableEnd closes the depth count that VerifyTableStart opened. The false
    // argument makes Key optional, so a table without a key still passes.
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyString(tablePos, 4 /*Key*/, false)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Declares no fields. The table is only a vtable and the offset to it, so the union type that
/// selects it is the whole content of the message. Every table below that calls StartTable(0) has
/// this same shape.
/// </summary>
public struct GetConfig : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static GetConfig GetRootAsGetConfig(ByteBuffer _bb) { return GetRootAsGetConfig(_bb, new GetConfig()); }
    /// <summary>
    /// Same root lookup as the other tables: the int at Position plus Position gives the table
    /// start.
    /// </summary>
    public static GetConfig GetRootAsGetConfig(ByteBuffer _bb, GetConfig obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public GetConfig __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// Reserves no field slots and offers no Add methods, so StartGetConfig followed directly by
    /// EndGetConfig is the whole build.
    /// </summary>
    public static void StartGetConfig(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.GetConfig> EndGetConfig(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.GetConfig>(o);
    }
}

static public class GetConfigVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    // With no fields to check, this only confirms that the table and its vtable are within the
    // buffer and well formed.
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Like GetConfig, a table without fields. Only its union type tells the receiver what was sent.
/// </summary>
public struct SetConfig : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static SetConfig GetRootAsSetConfig(ByteBuffer _bb) { return GetRootAsSetConfig(_bb, new SetConfig()); }
    public static SetConfig GetRootAsSetConfig(ByteBuffer _bb, SetConfig obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public SetConfig __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// Start then End with nothing between is the complete build of this table.
    /// </summary>
    public static void StartSetConfig(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.SetConfig> EndSetConfig(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.SetConfig>(o);
    }
}

static public class SetConfigVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Another field-less table. Building and verifying it works exactly as for GetConfig.
/// </summary>
public struct SendDmx : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static SendDmx GetRootAsSendDmx(ByteBuffer _bb) { return GetRootAsSendDmx(_bb, new SendDmx()); }
    public static SendDmx GetRootAsSendDmx(ByteBuffer _bb, SendDmx obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public SendDmx __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public static void StartSendDmx(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.SendDmx> EndSendDmx(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.SendDmx>(o);
    }
}

static public class SendDmxVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Field-less table with the same root reader, builder pair and verifier as GetConfig.
/// </summary>
public struct SendArtDmx : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static SendArtDmx GetRootAsSendArtDmx(ByteBuffer _bb) { return GetRootAsSendArtDmx(_bb, new SendArtDmx()); }
    public static SendArtDmx GetRootAsSendArtDmx(ByteBuffer _bb, SendArtDmx obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public SendArtDmx __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public static void StartSendArtDmx(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.SendArtDmx> EndSendArtDmx(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.SendArtDmx>(o);
    }
}

static public class SendArtDmxVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Field-less table. A receiver can tell it apart only by the union type byte next to it.
/// </summary>
public struct SendArtPoll : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static SendArtPoll GetRootAsSendArtPoll(ByteBuffer _bb) { return GetRootAsSendArtPoll(_bb, new SendArtPoll()); }
    public static SendArtPoll GetRootAsSendArtPoll(ByteBuffer _bb, SendArtPoll obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public SendArtPoll __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public static void StartSendArtPoll(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.SendArtPoll> EndSendArtPoll(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.SendArtPoll>(o);
    }
}

static public class SendArtPollVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Field-less table. Start and End alone produce a valid instance.
/// </summary>
public struct FactoryReset : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static FactoryReset GetRootAsFactoryReset(ByteBuffer _bb) { return GetRootAsFactoryReset(_bb, new FactoryReset()); }
    public static FactoryReset GetRootAsFactoryReset(ByteBuffer _bb, FactoryReset obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public FactoryReset __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public static void StartFactoryReset(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.FactoryReset> EndFactoryReset(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.FactoryReset>(o);
    }
}

static public class FactoryResetVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Reply-side table with no fields. It is checked by GetConfigReplyVerify, which is reached through
/// ResponseBodyVerify.
/// </summary>
public struct GetConfigReply : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static GetConfigReply GetRootAsGetConfigReply(ByteBuffer _bb) { return GetRootAsGetConfigReply(_bb, new GetConfigReply()); }
    public static GetConfigReply GetRootAsGetConfigReply(ByteBuffer _bb, GetConfigReply obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public GetConfigReply __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public static void StartGetConfigReply(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.GetConfigReply> EndGetConfigReply(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.GetConfigReply>(o);
    }
}

static public class GetConfigReplyVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Reply-side table with no fields. Its verifier only checks the table bounds.
/// </summary>
public struct ReceivedDmx : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static ReceivedDmx GetRootAsReceivedDmx(ByteBuffer _bb) { return GetRootAsReceivedDmx(_bb, new ReceivedDmx()); }
    public static ReceivedDmx GetRootAsReceivedDmx(ByteBuffer _bb, ReceivedDmx obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public ReceivedDmx __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public static void StartReceivedDmx(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.ReceivedDmx> EndReceivedDmx(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.ReceivedDmx>(o);
    }
}

static public class ReceivedDmxVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Reply-side table with no fields, built with a Start and End pair like the others.
/// </summary>
public struct ArtPollReply : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static ArtPollReply GetRootAsArtPollReply(ByteBuffer _bb) { return GetRootAsArtPollReply(_bb, new ArtPollReply()); }
    public static ArtPollReply GetRootAsArtPollReply(ByteBuffer _bb, ArtPollReply obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public ArtPollReply __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public static void StartArtPollReply(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.ArtPollReply> EndArtPollReply(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.ArtPollReply>(o);
    }
}

static public class ArtPollReplyVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Reply-side table with no fields. It carries nothing beyond its union type.
/// </summary>
public struct ReceivedFootswitch : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static ReceivedFootswitch GetRootAsReceivedFootswitch(ByteBuffer _bb) { return GetRootAsReceivedFootswitch(_bb, new ReceivedFootswitch()); }
    public static ReceivedFootswitch GetRootAsReceivedFootswitch(ByteBuffer _bb, ReceivedFootswitch obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public ReceivedFootswitch __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public static void StartReceivedFootswitch(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.ReceivedFootswitch> EndReceivedFootswitch(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.ReceivedFootswitch>(o);
    }
}

static public class ReceivedFootswitchVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, uint tablePos)
  {
    return (verifier.VerifyTableStart(tablePos)
      && verifier.VerifyTableEnd(tablePos));
  }
}

/// <summary>
/// Reply-side table with no fields, with the same root readers and builder pair as the other
/// tables.
/// </summary>
public struct LoadFirmwareReply : IFlatbufferObject
{
    private Table __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }

    public static LoadFirmwareReply GetRootAsLoadFirmwareReply(ByteBuffer _bb) { return GetRootAsLoadFirmwareReply(_bb, new LoadFirmwareReply()); }
    public static LoadFirmwareReply GetRootAsLoadFirmwareReply(ByteBuffer _bb, LoadFirmwareReply obj) { return (obj.__assign(_bb.GetInt(_bb.Position) + _bb.Position, _bb)); }
    public void __init(int _i, ByteBuffer _bb) { __p = new Table(_i, _bb); }
    public LoadFirmwareReply __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    public static void StartLoadFirmwareReply(FlatBufferBuilder builder) { builder.StartTable(0); }
    public static Offset<DeviceApi.LoadFirmwareReply> EndLoadFirmwareReply(FlatBufferBuilder builder) {
      int o = builder.EndTable();
      return new Offset<DeviceApi.LoadFirmwareReply>(o);
    }
}

/// <summary>
/// Checks one union value. The type byte and table position come from the two fields that together
/// hold a union member, and the type byte selects the matching table verifier. Each case checks
/// only that member's own table.
/// </summary>
static public class RequestBodyVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, byte typeId, uint tablePos)
  {
    bool result = true;
    // The byte is cast to RequestBody with no range check. A value that matches no case falls
    // through to default.
    switch((RequestBody)typeId)
    {
      case RequestBody.QueryHwVersion:
        result = QueryHwVersionVerify.Verify(verifier, tablePos);
        break;
      case RequestBody.RunBootRequest:
        result = RunBootRequestVerify.Verify(verifier, tablePos);
        break;
      case RequestBody.LoadFirmwareRequest:
        result = LoadFirmwareRequestVerify.Verify(verifier, tablePos);
        break;
      case RequestBody.QueryInfo:
        result = QueryInfoVerify.Verify(verifier, tablePos);
        break;
      case RequestBody.GetConfig:
        result = GetConfigVerify.Verify(verifier, tablePos);
        break;
      case RequestBody.SetConfig:
        result = SetConfigVerify.Verify(verifier, tablePos);
        break;
      case RequestBody.SendDmx:
        result = SendDmxVerify.Verify(verifier, tablePos);
        break;
      case RequestBody.SendArtDmx:
        result = SendArtDmxVerify.Verify(verifier, tablePos);
        break;
      case RequestBody.SendArtPoll:
        result = SendArtPollVerify.Verify(verifier, tablePos);
        break;
      case RequestBody.FactoryReset:
        result = FactoryResetVerify.Verify(verifier, tablePos);
        break;
      // Any type id not listed above returns true without the table being read.
      default: result = true;
        break;
    }
    return result;
  }
}

/// <summary>
/// Reply-side counterpart of RequestBodyVerify. It dispatches on a ResponseBody type byte with one
/// case per reply table.
/// </summary>
static public class ResponseBodyVerify
{
  static public bool Verify(Google.FlatBuffers.Verifier verifier, byte typeId, uint tablePos)
  {
    bool result = true;
    // As on the request side, the byte is cast without a range check, and unmatched values reach
    // default.
    switch((ResponseBody)typeId)
    {
      case ResponseBody.QueryHwVersionReply:
        result = QueryHwVersionReplyVerify.Verify(verifier, tablePos);
        break;
      case ResponseBody.LoadFirmwareReply:
        result = LoadFirmwareReplyVerify.Verify(verifier, tablePos);
        break;
      case ResponseBody.QueryInfoReply:
        result = QueryInfoReplyVerify.Verify(verifier, tablePos);
        break;
      case ResponseBody.GetConfigReply:
        result = GetConfigReplyVerify.Verify(verifier, tablePos);
        break;
      case ResponseBody.ReceivedDmx:
        result = ReceivedDmxVerify.Verify(verifier, tablePos);
        break;
      case ResponseBody.ArtPollReply:
        result = ArtPollReplyVerify.Verify(verifier, tablePos);
        break;
      case ResponseBody.ReceivedFootswitch:
        result = ReceivedFootswitchVerify.Verify(verifier, tablePos);
        break;
      // Unlisted reply type ids pass without their table being read.
      default: result = true;
        break;
    }
    return result;
  }
}

/// <summary>The hardware version block of a QueryHwVersionReply (20 bytes, 2-byte aligned).</summary>
public struct HW_VERSION : IFlatbufferObject
{
    /// <summary>
    /// A struct is read in place through Struct, which works from an absolute position with no
    /// vtable. No field accessors are declared, so readers get only the buffer and that position.
    /// </summary>
    private Struct __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public void __init(int _i, ByteBuffer _bb) { __p = new Struct(_i, _bb); }
    public HW_VERSION __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }
}

/// <summary>
/// One firmware page of a LoadFirmwareRequest (27 bytes, 2-byte aligned): the page number, whether
/// it is the last page, then 24 data bytes.
/// </summary>
public struct LoadFirmware : IFlatbufferObject
{
    /// <summary>
    /// Fixed length of the data array. CreateLoadFirmware always writes exactly this many bytes,
    /// and valid Data indices run from 0 to 23.
    /// </summary>
    public const int DataLength = 24;

    private Struct __p;
    public ByteBuffer ByteBuffer { get { return __p.bb; } }
    public void __init(int _i, ByteBuffer _bb) { __p = new Struct(_i, _bb); }
    public LoadFirmware __assign(int _i, ByteBuffer _bb) { __init(_i, _bb); return this; }

    /// <summary>
    /// Struct bytes 0 and 1, read little-endian, as FlatBuffers stores all scalars.
    /// </summary>
    public ushort PageNumber { get { return __p.bb.GetUshort(__p.bb_pos + 0); } }
    /// <summary>
    /// Struct byte 2. Any non-zero value reads as true.
    /// </summary>
    public bool LastPass { get { return 0!=__p.bb.Get(__p.bb_pos + 2); } }
    /// <summary>
    /// Data starts at byte 3, right after the bool. j must stay within 0 to 23, since the accessor
    /// reads whatever byte lies at position 3 + j.
    /// </summary>
    public byte Data(int j) { return __p.bb.Get(__p.bb_pos + 3 + j * 1); }

    /// <summary>
    /// Writes the struct inline at the builder's current position. It must be written directly
    /// before the table field or vector slot that refers to it.
    /// </summary>
    public static Offset<DeviceApi.LoadFirmware> CreateLoadFirmware(FlatBufferBuilder builder, ushort PageNumber, bool LastPass, byte[] Data) {
      // Aligns to 2 and reserves all 27 bytes (2 + 1 + 24) in one step, so no padding can fall
      // between the writes below.
      builder.Prep(2, 27);
      // The builder fills its buffer from the end toward the start, so fields are written in
      // reverse order. Data goes from index 23 down to 0, then LastPass, then PageNumber, which
      // leaves PageNumber at byte 0 of the finished struct.
      for (int _idx0 = DataLength; _idx0 > 0; _idx0--) {
        // Missing bytes become zero and extra ones are ignored. A 10-byte Data fills struct bytes
        // 3 to 12 and leaves 13 to 26 at zero, while a 30-byte Data contributes only its first 24
        // bytes.
        builder.PutByte(_idx0 - 1 < Data.Length ? Data[_idx0 - 1] : (byte)0);
      }
      builder.PutBool(LastPass);
      builder.PutUshort(PageNumber);
      // builder.Offset counts from the end of the buffer. Here it marks the start of the struct,
      // where PageNumber sits.
      return new Offset<DeviceApi.LoadFirmware>(builder.Offset);
    }
}
