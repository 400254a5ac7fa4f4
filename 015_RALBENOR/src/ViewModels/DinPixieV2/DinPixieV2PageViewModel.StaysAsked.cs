using System.Collections.Generic;
using System.Linq;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Queues a check of the page's unsaved values against the device.
        /// </summary>
        private void RequestCheck()
        {
            // Tagged with the current change, so an answer that arrives after a newer edit is
            // ignored.
            this.checkRequests.OnNext(new(this.newestReload, this.SettingsNeedingSave()));
        }

        /// <summary>
        /// The values on the page that the device does not hold.
        /// </summary>
        private Dictionary<DinPixieConfigKey, uint> SettingsNeedingSave()
        {
            return this.draftValues.Where(this.IsUnsaved).ToDictionary(a => a.Key, a => a.Value);
        }

        private bool IsUnsaved(KeyValuePair<DinPixieConfigKey, uint> pair)
        {
            return !this.savedValues.TryGetValue(pair.Key, out uint saved) || saved != pair.Value;
        }

        // Writers

        /// <summary>
        /// Takes a value a row was set to onto the page, and has it checked.
        /// </summary>
        private void SetValue(DinPixieV2SettingRowViewModel setting, uint value)
        {
            // Repeated values are ignored, so a row echoing its own value does not start a check.
            if (!this.CanEdit || !this.IsWired(setting.Key) || this.draftValues.TryGetValue(setting.Key, out uint draft) && draft == value)
            {
                return;
            }

            this.draftValues[setting.Key] = value;
            this.MadeChanges();
        }
    }
}
