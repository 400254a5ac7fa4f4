/*
 * Immutable row wrapping an output configuration with IsLast and IsNew flags; IsNew defaults to
 * false.
 */
namespace RALBENOR.ViewModels.Dialogs.Preferences;

public sealed record OutputDeviceRow(
    RALBENOR.Data.OutputConfig Config,
    bool IsLast,
    bool IsNew = false);
