/*
 * Fixes the ESP wire format: a port, four-character packet identifiers, field sizes, and
 * sequential structs that marshal byte for byte with no padding, because every field is a byte or
 * a byte-sized ANSI char. Each struct opens with an Identifier of IdentifierSize chars, which
 * matches the four-letter identifier strings. IEspFabric builds these structs, and IEspDevice
 * converts the two reply layouts into descriptions.
 */
using System.Runtime.InteropServices;

namespace RALBENOR.Output.OutputDevices.ESP;

public static class EspConstants
{
  /// <summary>
  /// Matches the two reply layouts below, EspPollReplyType0 and EspPollReplyType1.
  /// </summary>
  public const int MaxPollReplyTypes = 2;
  public const int Port = 3333;
  public const int IdentifierSize = 4;
  
  public const string PollIdentifier = "ESPP";
  public const string DataIdentifier = "ESDD";
  public const string ResetIdentifier = "ESFF";
  public const string ReplyIdentifier = "ESPR";

  public const int TypeSize = 2;

  /// <summary>
  /// Length of the Name char array in both poll-reply layouts.
  /// </summary>
  public const int NameSize = 10;

  /// <summary>
  /// Marshals to 521 bytes: 4 identifier chars, five single bytes, then a 512-byte Data array.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct EsDataPacket
  {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = IdentifierSize)]
    public char[] Identifier;

    public byte Universe;
    public byte StartCode;
    public byte Type;
    public byte SizeH;
    public byte SizeL;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
    public byte[] Data;
  }

  /// <summary>
  /// Marshals to 12 bytes: the identifier, a 6-byte Mac and a TypeSize-byte Type.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct EsFirmwareForceUpdatePacket
  {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = IdentifierSize)]
    public char[] Identifier;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
    public byte[] Mac;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = TypeSize)]
    public byte[] Type;
  }

  /// <summary>
  /// Reply to ESP poll from ESP device with version 1 firmware
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct EspPollReplyType0
  {
    /// <summary>
    /// These fields total 29 bytes: 4 + 6 + 2 + 2 + 10 + 3 + 2.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = IdentifierSize)]
    public char[] Identifier;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
    public byte[] Mac;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = TypeSize)]
    public byte[] NodeType;

    public byte FirmwareVersion;
    public byte SwitchSettings;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = NameSize)]
    public char[] Name;

    public byte Option;
    public byte Tos;
    public byte Ttl;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public byte[] Unidentified;
  }

  /// <summary>
  /// Reply to ESP poll from ESP device with version 2 firmware
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct EspPollReplyType1
  {
    /// <summary>
    /// These fields total 37 bytes: the same 12-byte head as type 0, two firmware bytes, Name, four
    /// single bytes, LinkIp, Universe and Ip.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = IdentifierSize)]
    public char[] Identifier;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
    public byte[] Mac;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = TypeSize)]
    public byte[] NodeType;

    /// <summary>
    /// Unlike type 0, the firmware version here spans two bytes, and SwitchSettings is gone.
    /// </summary>
    public byte FirmwareVersionLow;
    public byte FirmwareVersionHigh;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = NameSize)]
    public char[] Name;
    public byte Options;
    public byte Tos;
    public byte Ttl;
    public byte Listen;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] LinkIp;
    public byte Universe;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] Ip;
  }

  /// <summary>
  /// Marshals to 5 bytes: the identifier and a single Type byte.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct EspPollType
  {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = IdentifierSize)]
    public char[] Identifier;

    public byte Type;
  }
}
