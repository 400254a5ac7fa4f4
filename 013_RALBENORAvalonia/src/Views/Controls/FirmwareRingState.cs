/*
 * States a firmware indicator can show: none, update available, updating, up to date, or failed.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace RALBENOR.Avalonia.Views.Controls;

public enum FirmwareRingState
{
    None,
    UpdateAvailable,
    Updating,
    UpToDate,
    Failed
}
