namespace RALBENOR.Data.Models.Store.DockLayout;

/// <summary>Fixed spatial zone positions in the 3-column dock layout (left, right, bottom).</summary>
public enum DockZonePosition
{
    /// <summary>Left column (programs, templates, browser panels).</summary>
    Left,
    /// <summary>Right column (console, presets, MIDI panels).</summary>
    Right,
    /// <summary>Bottom spanning row (scenes, editors, large canvases).</summary>
    Bottom,
}
