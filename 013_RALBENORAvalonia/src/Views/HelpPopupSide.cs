/*
 * Side of its anchor where a help popup opens: left, right, or top. There is no bottom value, so a
 * popup cannot be placed below its anchor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;
using RALBENOR.Avalonia.ViewModels;
using System.Reactive.Disposables;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using RALBENOR.Avalonia.Tutorial;

namespace RALBENOR.Avalonia.Views;

public enum HelpPopupSide
{
    Left,
    Right,
    Top
}
