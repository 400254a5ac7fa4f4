using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Chooses whether the badge counts universes or channels.
/// </summary>
public enum GhostBadgeMode
{
    Universe,
    Channel,
    /// <summary>The badge names the start address the ghost would land on.</summary>
    UniverseChannel
}
