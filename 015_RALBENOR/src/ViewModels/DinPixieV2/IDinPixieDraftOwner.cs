/*
 * Draft owner contract with a single read-only HasUnsavedChanges flag, the same member name that
 * IDinPixieBackupTarget declares.
 */
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Output.OutputDevices.Usb.DinPixieDriver;
using RALBENOR.Output.OutputDevices.Usb.DinPixieDriver.V2;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.ViewModels.Dialogs;

namespace RALBENOR.ViewModels.DinPixieV2;

public interface IDinPixieDraftOwner
{
    bool HasUnsavedChanges { get; }
}
