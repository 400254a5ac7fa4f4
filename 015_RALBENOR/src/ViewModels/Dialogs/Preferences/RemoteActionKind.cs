/*
 * Kind of remote action, Button or Knob; the default value is Button.
 */
using RALBENOR.Data.Models;

namespace RALBENOR.ViewModels.Dialogs.Preferences;

public enum RemoteActionKind
{
    Button,
    Knob
}
