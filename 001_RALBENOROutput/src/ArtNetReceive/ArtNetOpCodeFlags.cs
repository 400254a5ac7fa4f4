using System;

namespace RALBENOR.Output.ArtNetReceive;

/// <summary>
/// Flags matching the Art-Net op codes that the receiver can be subscribed to.
/// </summary>
[Flags]
public enum ArtNetOpCodeFlags : uint
{
    /// <summary>
    /// Bit flags; combine them with OR to subscribe to several op codes at once.
    /// </summary>
    None      = 0u,
    Dmx       = 1u << 0,
    Poll      = 1u << 1,
    PollReply = 1u << 2,
    Sync      = 1u << 3,
    All       = Dmx | Poll | PollReply | Sync,
}
