using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// How a display surface should read a single toggle: what it means, not how it is
/// drawn. Each surface owns its own idiom (solid border in multi-universe, SVG icon in canvas scenes) while
/// sharing this vocabulary, so a state never has two meanings within one UI.
/// </summary>
public enum RalbenorToggleState
{
    /// <summary>
    /// Order follows strength of state, from on to off.
    /// </summary>
    Active,
    Enabled,
    Disabled,
    On,
    Off,
}
