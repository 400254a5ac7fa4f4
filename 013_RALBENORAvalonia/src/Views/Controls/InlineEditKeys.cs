using Avalonia.Input;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Keys an inline name editor keeps to itself, so they do not reach the list around it (which
/// binds Space to play/pause and the arrows to selection).
/// </summary>
public static class InlineEditKeys
{
    public static bool StaysInTheBox(Key key) => key is Key.Space or Key.Left or Key.Right or Key.Home or Key.End;
}
