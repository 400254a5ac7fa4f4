using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State.Remote;
using RALBENOR.Utils.Midi;

namespace RALBENOR.ViewModels.Dialogs.Preferences;

/// <summary>
/// A button sends a press, while a knob sends a value.
/// </summary>
public enum RemoteActionKind
{
    Button,
    Knob
}
