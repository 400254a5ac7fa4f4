using Avalonia;

namespace RALBENOR.Avalonia.Views;

/// <summary>
/// Predefined configurations for all Group component types.
/// </summary>
public static class GroupTypeConfigurations
{
    /// <summary>
    /// Get configuration by group type name.
    /// </summary>
    public static IGroupTypeConfiguration? GetConfigurationByType(string groupType)
    {
        // Matching is exact and case-sensitive; unknown names return null.
        return groupType switch
        {
            "Settings" => Settings,
            "Controls" => Controls,
            "Parameters" => Parameters,
            "Library" => Library,
            "FixtureGroups" => FixtureGroups,
            _ => null
        };
    }

    /// <summary>
    /// Get all available group type configurations.
    /// </summary>
    public static IGroupTypeConfiguration[] GetAllConfigurations() =>
        [Settings, Controls, Parameters, Library, FixtureGroups];

    /// <summary>
    /// Configuration for Settings group type.
    /// Default: cog icon, 12px margin, 8px spacing, collapsible, hidden by default, with custom styling.
    /// </summary>
    public static readonly IGroupTypeConfiguration Settings = new GroupTypeConfiguration
    {
        GroupType = "Settings",
        DefaultIcon = "fa-solid fa-cog",
        ContentMargin = new Thickness(12),
        ContentSpacing = 8,
        DefaultCollapsible = true,
        DefaultCollapsed = true,
        StyleClass = "settings"
    };

    /// <summary>
    /// Configuration for Controls group type.
    /// Default: gamepad icon, 40px margin, 6px spacing, collapsible, with custom styling.
    /// </summary>
    public static readonly IGroupTypeConfiguration Controls = new GroupTypeConfiguration
    {
        GroupType = "Controls",
        DefaultIcon = "fa-solid fa-gamepad",
        ContentMargin = new Thickness(40),
        ContentSpacing = 6,
        DefaultCollapsible = true,
        DefaultCollapsed = false,
        StyleClass = "controls"
    };

    /// <summary>
    /// Configuration for Parameters group type.
    /// Default: sliders icon, 8px margin, 12px spacing, collapsible, with custom styling.
    /// </summary>
    public static readonly IGroupTypeConfiguration Parameters = new GroupTypeConfiguration
    {
        GroupType = "Parameters",
        DefaultIcon = "fa-solid fa-sliders",
        ContentMargin = new Thickness(8),
        ContentSpacing = 12,
        DefaultCollapsible = true,
        DefaultCollapsed = false,
        StyleClass = "parameters"
    };

    /// <summary>
    /// Configuration for Library group type.
    /// Default: book icon, 20px margin, 4px spacing, collapsible, hidden by default, resizable with custom styling.
    /// </summary>
    public static readonly IGroupTypeConfiguration Library = new GroupTypeConfiguration
    {
        GroupType = "Library",
        DefaultIcon = "fa-solid fa-book",
        ContentMargin = new Thickness(20),
        ContentSpacing = 4,
        DefaultCollapsible = true,
        DefaultCollapsed = true,
        StyleClass = "library",
        DefaultResizable = true,
        DefaultResizableHeight = 400,
        DefaultMinHeight = 200,
        DefaultMaxHeight = 700
    };

    /// <summary>
    /// Configuration for FixtureGroups group type.
    /// Default: layer-group icon, 8px margin, 6px spacing, collapsible, with custom styling.
    /// </summary>
    public static readonly IGroupTypeConfiguration FixtureGroups = new GroupTypeConfiguration
    {
        GroupType = "FixtureGroups",
        DefaultIcon = "fa-solid fa-layer-group",
        ContentMargin = new Thickness(8),
        ContentSpacing = 6,
        DefaultCollapsible = true,
        DefaultCollapsed = false,
        StyleClass = "fixturegroups"
    };
}
