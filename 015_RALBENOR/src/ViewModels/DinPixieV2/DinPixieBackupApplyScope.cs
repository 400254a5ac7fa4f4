/*
 * Backup apply scope; default(DinPixieBackupApplyScope) is SettingsAndShow, the first member.
 */
using RALBENOR.Data.Models;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2;

public enum DinPixieBackupApplyScope
{
    SettingsAndShow,
    SettingsOnly,
    ShowOnly
}
