using Avalonia.Input;

namespace RALBENOR.Data.Models;

/// <summary>
/// One pointer click on a fader as the fader hands it on: the key modifiers held, whether it is the
/// press (false: the release), and whether the pointer was dragged before the release.
/// </summary>
public readonly record struct FaderClick(KeyModifiers Modifiers, bool IsPress, bool WasDragged = false);
