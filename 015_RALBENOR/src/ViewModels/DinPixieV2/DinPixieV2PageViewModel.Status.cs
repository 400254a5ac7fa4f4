/*
 * Recomputes everything the page derives from the draft, the saved values, the phase and the
 * flags. RefreshActions is the hub called after reads, saves, checks, edits and language changes:
 * it sets up every row, applies exclusions between rows, then redraws section markers and universe
 * runs, the per-port summaries, and finally the unsaved count, save state, phase text and banner.
 * Later steps read what earlier ones set on the rows, so the order matters.
 */
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Recomputes the rows, the unsaved count and what the actions may do.
        /// </summary>
        private void RefreshActions()
        {
            bool ready = this.Phase is DinPixieV2PagePhase.Ready;

            foreach (DinPixieV2SettingRowViewModel setting in this.allRows)
            {
                this.SetupSetting(setting, ready);
            }

            // Exclusions are applied once every row holds its draft.
            this.ApplyDistinctFrom();

            foreach (DinPixieV2SectionViewModel section in this.Ports.SelectMany(a => a.Sections))
            {
                section.RefreshMarkers();
                // Reads the visibility, enablement, modification and cap notes just set on the
                // rows.
                this.SettleUniverseRun(section);
            }

            foreach (DinPixieV2PortViewModel port in this.Ports)
            {
                // Depends on row visibility set above.
                port.AdvancedSummary = this.FormatSummaries(port);
            }

            this.UnsavedCount = this.SettingsNeedingSave().Count;
            // E.g. 0 hides the text, 1 uses the singular, 3 formats the plural with 3.
            this.UnsavedText = this.UnsavedCount switch { 0 => null!, 1 => this.Translate("DinPixieV2_Config_UnsavedOne"), _ => this.Format("DinPixieV2_Config_UnsavedMany", this.UnsavedCount) };
            this.HasUnsavedChanges = this.UnsavedCount > 0;
            this.RefreshSetupNotes();
            bool blocked = this.IsUnsettled;
            // Saving is withheld while the show image is scanning.
            this.CanSave = this.Phase is DinPixieV2PagePhase.Ready && this.HasUnsavedChanges && !this.IsSaving && !blocked;
            this.SaveBlockedMessage = blocked && this.HasUnsavedChanges ? this.Translate("DinPixieV2_CheckingStoredShow") : null!;
            this.PhaseMessage = this.Phase switch
            {
                DinPixieV2PagePhase.Unsupported => this.Translate("DinPixieV2_ReadUnsupported"),
                DinPixieV2PagePhase.Failed => this.Format("DinPixieV2_ReadFailed", this.readMessage ?? string.Empty),
                _ => null!,
            };
            // Rebuilt from the stored template so the banner follows a language change.
            this.Banner = this.bannerTemplate is null ? null! : this.Format(this.bannerTemplate, this.bannerArgument ?? string.Empty);
        }

        /// <summary>
        /// Summarises the advanced sections that are not open, so the settings collapsed away there are not forgotten about.
        /// </summary>
        private string? FormatSummaries(DinPixieV2PortViewModel port)
        {
            var entries = new List<string>();

            foreach (DinPixieV2SectionViewModel section in port.AdvancedCards)
            {
                foreach (DinPixieV2LayoutRow row in section.Layout.Rows)
                {
                    // Only visible rows with a summary key count; an entry shared by several rows
                    // is listed once.
                    if (row.SummaryKey is not { } key || section.Rows.FirstOrDefault(a => a.SettingId == row.SettingId) is not { IsVisible: true })
                    {
                        continue;
                    }

                    string entry = this.Translate(key);

                    if (!entries.Contains(entry))
                    {
                        entries.Add(entry);
                    }
                }
            }

            return entries.Count == 0 ? null : string.Join(" · ", entries);
        }
    }
}
