using Avalonia;

namespace RALBENOR.Avalonia.Views;

/// <summary>
/// Configuration record for Group component types.
/// </summary>
public sealed record GroupTypeConfiguration : IGroupTypeConfiguration
{
    /// <summary>
    /// Group type identifier.
    /// </summary>
    public string GroupType { get; init; } = string.Empty;

    /// <summary>
    /// Default icon for this group type.
    /// </summary>
    public string DefaultIcon { get; init; } = string.Empty;

    /// <summary>
    /// Content margin for this group type.
    /// </summary>
    public Thickness ContentMargin { get; init; } = new Thickness(8);

    /// <summary>
    /// Content spacing for this group type.
    /// </summary>
    public double ContentSpacing { get; init; } = 8;

    /// <summary>
    /// Whether this group type can be collapsed by default.
    /// </summary>
    public bool DefaultCollapsible { get; init; } = true;

    /// <summary>
    /// Whether this group type is collapsed by default.
    /// </summary>
    public bool DefaultCollapsed { get; init; } = false;

    /// <summary>
    /// Additional style class for styling.
    /// </summary>
    public string StyleClass { get; init; } = string.Empty;

    /// <summary>
    /// Whether this group type can be resized by default.
    /// </summary>
    public bool DefaultResizable { get; init; } = false;

    /// <summary>
    /// Default resizable height for this group type.
    /// </summary>
    public double DefaultResizableHeight { get; init; } = 300.0;

    /// <summary>
    /// Default minimum height in pixels for resize mode.
    /// </summary>
    public double DefaultMinHeight { get; init; } = 100.0;

    /// <summary>
    /// Default maximum height in pixels for resize mode.
    /// </summary>
    public double DefaultMaxHeight { get; init; } = 600.0;
}
