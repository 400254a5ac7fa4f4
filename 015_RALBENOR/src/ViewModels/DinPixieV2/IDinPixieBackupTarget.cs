/*
 * Backup target contract holding current device values as uint keyed by DinPixieConfigKey, a
 * change event and an unsaved-changes flag. ApplySettingsAsync takes a dictionary of the same
 * shape plus a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using System;
using System.Collections.Generic;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public interface IDinPixieBackupTarget
    {
        IReadOnlyDictionary<DinPixieConfigKey, uint> DeviceValues { get; }

        event EventHandler DeviceValuesChanged;

        bool HasUnsavedChanges { get; }

        Task<DinPixieV2SaveResult> ApplySettingsAsync(
            IReadOnlyDictionary<DinPixieConfigKey, uint> changes,
            CancellationToken cancellationToken);
    }
}
