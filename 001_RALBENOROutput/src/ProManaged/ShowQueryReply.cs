using System.Runtime.InteropServices;

namespace RALBENOR.Output.ProManaged;

/// Total size must be 5 bytes.
[StructLayout(LayoutKind.Sequential, Size = 5)]
public struct ShowQueryReply
{
  /// <summary>
  /// Sequential layout with Size = 5 gives the four-byte size at offset 0 and the busy byte at
  /// offset 4.
  /// </summary>
  public uint SizeOfNonVolitileShowMemoryInBytes;
  public byte MemoryBusyStatus;
}
