using System.Numerics;
using System.Runtime.CompilerServices;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Data.TagsSystem;
using RALBENOR.Data.ViewModels;
using RALBENOR.Data.Widgets;
using RALBENOR.Data.XML;
using RALBENOR.Output.Models;
using RALBENOR.Output.SendingError;
using RALBENOR.Output.SendingError.Providers;
using RALBENOR.Rendering;
using RALBENOR.Rendering.ContentViewNodes;
using RALBENOR.Rendering.ContentViewNodes.Axis;
using RALBENOR.Rendering.ContentViewNodes.Axis.Colors;
using RALBENOR.Rendering.ContentViewNodes.Axis.Scenes;
using RALBENOR.Rendering.ContentViewNodes.ComponentsFilter;
using RALBENOR.Rendering.ContentViewNodes.Curves;
using RALBENOR.Rendering.ContentViewNodes.Shapes;

namespace RALBENOR.Visualiser;

/// <summary>
/// Output frame counter the visualiser follows.
/// </summary>
public interface IOutputFrameClock
{
    /// <summary>
    /// False while output frames are not moving on, so Frame stays the same.
    /// </summary>
    bool IsAdvancing { get; }
    int Frame { get; }
}
