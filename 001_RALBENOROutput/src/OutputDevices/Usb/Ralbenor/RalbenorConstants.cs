/*
 * Byte-backed enums for a hardware TRS mode and eight LED colours, numbered upward from 0x00.
 */
namespace RALBENOR.Output.OutputDevices.Usb.Ralbenor;

public enum RalbenorHwTrsMode : byte
{
  FootSwitch = 0x00,
  Midi = 0x01
}

public enum RalbenorHwLedColor : byte
{
  Black = 0x00,
  Red = 0x01,
  Green = 0x02,
  Blue = 0x03,
  Yellow = 0x04,
  Cyan = 0x05,
  Purple = 0x06,
  White = 0x07
}
