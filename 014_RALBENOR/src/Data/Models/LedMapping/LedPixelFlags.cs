using System;

namespace RALBENOR.Data.Models.LedMapping;

/// <summary>
/// Stable property layout for the LED Mapping canvas pixel renderer.
/// Single byte per pixel. Adding a flag mid-enum is forbidden — extend at the tail only, or
/// add a new byte-level concept on top.
/// </summary>
[Flags]
public enum LedPixelFlags : byte
{
    /// <summary>
    /// Each bit is stored per pixel, so the bit positions are part of the layout.
    /// </summary>
    None     = 0,
    Visible  = 1 << 0,  // 0
    Selected = 1 << 1,  // 1
    Locked   = 1 << 2,  // 2
    Hover    = 1 << 3,  // 3
    Mapped   = 1 << 4,  // 4
}
