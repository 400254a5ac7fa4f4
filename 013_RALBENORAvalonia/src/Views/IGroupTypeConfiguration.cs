using Avalonia.Controls;

namespace RALBENOR.Avalonia.Views
{
    /// <summary>
    /// Display defaults for one kind of settings group; the resizable members have default bodies,
    /// so implementers override them only when they differ.
    /// </summary>
    public interface IGroupTypeConfiguration
    {
        string GroupType { get; }
        string DefaultIcon { get; }
        global::Avalonia.Thickness ContentMargin { get; }
        double ContentSpacing { get; }
        bool DefaultCollapsible { get; }
        bool DefaultCollapsed { get; }
        string StyleClass { get; }
        
        // Resizable properties with default implementations
        bool DefaultResizable => false;  // Default to non-resizable
        /// <summary>
        /// Only meaningful when DefaultResizable is true; 300 sits between the 100 minimum and 600
        /// maximum below.
        /// </summary>
        double DefaultResizableHeight => 300;  // Default height if resizable
        double DefaultMinHeight => 100;  // Minimum height constraint
        double DefaultMaxHeight => 600;  // Maximum height constraint
    }
}
