/*
 * Sort column choices for the output table; default(OutputTableSortColumn) is Name.
 */
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;

namespace RALBENOR.ViewModels.Dialogs.Preferences;

public enum OutputTableSortColumn
{
    Name,
    Output,
    Destination
}
