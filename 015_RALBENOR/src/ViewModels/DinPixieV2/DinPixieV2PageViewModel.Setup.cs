/*
 * Builds each output's tab from the static layout and the schema, and handles edits that span more
 * than one setting. NewPort walks layout sections, lines and rows, skipping rows whose setting the
 * schema lacks, and keys each row per output or as shared (output 255) by the setting's scope. The
 * universe run finds its two settings by schema key, writes both into the draft before a single
 * check, and is redrawn by SettleUniverseRun from the rows' state. TestFromHere puts an output on
 * the USB source, saving at once only when nothing else is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Avalonia.Models;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using ReactiveUI;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        private DinPixieV2PortViewModel NewPort(byte output)
        {
            var sections = new List<DinPixieV2SectionViewModel>();

            foreach (DinPixieV2LayoutSection layout in DinPixieV2Layout.Sections)
            {
                var lines = new List<DinPixieV2LineViewModel>();

                foreach (DinPixieV2LayoutLine line in layout.Lines)
                {
                    var rows = new List<DinPixieV2SettingRowViewModel>();

                    foreach (DinPixieV2LayoutRow row in line.Rows)
                    {
                        // Layout rows whose setting the schema does not define are left off the
                        // page.
                        if (this.schema.FindSetting(row.SettingId) is not { } definition)
                        {
                            continue;
                        }

                        // A setting with no list gets an empty item list.
                        IReadOnlyList<DinPixieListItem> items = this.schema.Lists.TryGetValue(definition.List, out IReadOnlyList<DinPixieListItem>? text) ? text : [];

                        rows.Add(new(
                            definition,
                            output,
                            DinPixieV2PageViewModel.Key(definition, output),
                            items,
                            this.Translate(row.LabelKey),
                            row.ShowsUnit ? definition.Unit : string.Empty,
                            this.SetValue) { ShowsLabel = row.ShowsLabel });
                    }

                    lines.Add(new(rows) { MinFieldWidth = line.MinFieldWidth });
                }

                // Each section gets a universe run only where its own lines hold both run
                // settings; otherwise null.
                sections.Add(new(layout, this.Translate(layout.LabelKey), lines, this.BuildUniverseRun(output, lines)));
            }

            // The test command is disabled while saving.
            return new(output, this.Format("DinPixieV2_OutputTitle", output + 1), sections, BuildReactiveCommand(a => this.TestFromHere(output, a), this.WhenAnyValue(x => x.IsSaving).Select(a => !a)));
        }

        /// <summary>
        /// Finds the two settings that make up an output's universe run, if the schema has
        /// both. Matched by key rather than by id; where one is missing the run is left off
        /// the page.
        /// </summary>
        private DinPixieV2UniverseRunViewModel? BuildUniverseRun(byte output, IReadOnlyList<DinPixieV2LineViewModel> lines)
        {
            IEnumerable<DinPixieV2SettingRowViewModel> rows = lines.SelectMany(a => a.Rows);

            // Settings are found by schema key, then their rows by id within this section's lines
            // only.
            if (this.schema.Settings.FirstOrDefault(a => a.Key == "show.first_universe") is not { } firstDefinition
                || this.schema.Settings.FirstOrDefault(a => a.Key == "show.universe_count") is not { } countDefinition
                || rows.FirstOrDefault(a => a.SettingId == firstDefinition.Id) is not { } first
                || rows.FirstOrDefault(a => a.SettingId == countDefinition.Id) is not { } count)
            {
                return null;
            }

            return new(output, ReactiveCommand.Create<UniverseRun>(a => this.SetUniverseRun(first, count, a)));
        }

        private void SetUniverseRun(DinPixieV2SettingRowViewModel first, DinPixieV2SettingRowViewModel count, UniverseRun run)
        {
            // Both values are clamped to their rows' ranges before comparing, so a run that clamps
            // to what the draft holds changes nothing.
            uint universe = first.Clamp(run.First);
            uint length = count.Clamp(run.Count);

            // Skipped when editing is off, when either key is missing from the device or not
            // wire-writable, or when both already hold the clamped values; one equal value alone
            // does not skip.
            if (!this.CanEdit
                || !this.IsWired(first.Key)
                || !this.IsWired(count.Key)
                || this.draftValues.TryGetValue(first.Key, out uint draftFirst) && draftFirst == universe
                && this.draftValues.TryGetValue(count.Key, out uint draftCount) && draftCount == length)
            {
                return;
            }

            // Both changes are made before either of them is asked about, so the output is
            // judged for both rather than refused for being one universe away from where it
            // stands.
            this.draftValues[first.Key] = universe;
            this.draftValues[count.Key] = length;
            // One MadeChanges for both values, so a single check covers the pair.
            this.MadeChanges();
        }

        /// <summary>
        /// Shows a section's universe run from its two settings: what the page holds, what
        /// the device holds, and any cap the last check reported.
        /// </summary>
        private void SettleUniverseRun(DinPixieV2SectionViewModel section)
        {
            // Sections without a run, with fewer than two rows, or lacking either setting are left
            // alone.
            if (section.Universes is not { } run
                || section.Rows.Count < 2
                || this.schema.Settings.FirstOrDefault(a => a.Key == "show.first_universe") is not { } firstDefinition
                || this.schema.Settings.FirstOrDefault(a => a.Key == "show.universe_count") is not { } countDefinition
                || section.Rows.FirstOrDefault(a => a.SettingId == firstDefinition.Id) is not { } first
                || section.Rows.FirstOrDefault(a => a.SettingId == countDefinition.Id) is not { } count)
            {
                return;
            }

            UniverseRun shows = UniverseRun.FromDevice(first.DraftValue, count.DraftValue);

            run.Run = shows;
            // Visible when either row is, enabled only when both are.
            run.IsVisible = first.IsVisible || count.IsVisible;
            run.IsEnabled = first.IsEnabled && count.IsEnabled;
            run.Summary = this.Format("DinPixieV2_Universes_Plays", shows);
            run.ClosedSummary = this.Format("DinPixieV2_Universes_PlaysFull", shows);

            // The device's run is shown only when either row is modified and the device holds both
            // values.
            run.DeviceValueText = (first.IsModified || count.IsModified) && this.savedValues.TryGetValue(first.Key, out uint savedFirst) && this.savedValues.TryGetValue(count.Key, out uint savedCount)
                ? this.Format("DinPixieV2_DeviceValue", UniverseRun.FromDevice(savedFirst, savedCount))
                : null!;

            // The first setting's cap note wins over the count's.
            run.Note = first.ClampNote ?? count.ClampNote;
        }

        private static bool IsPerOutput(DinPixieSetting setting)
        {
            return setting.Scope == "output";
        }

        private static DinPixieConfigKey Key(DinPixieSetting setting, byte output)
        {
            // Shared settings use output 255, which Describe treats as no output; e.g. an
            // output-scoped setting on output 1 keys as output 1, any other scope as 255.
            return new(setting.Id, DinPixieV2PageViewModel.IsPerOutput(setting) ? output : (byte)255);
        }

        /// <summary>
        /// Puts an output on the USB source for a test: saved at once when the page is clean,
        /// otherwise only picked on the page.
        /// </summary>
        private async Task TestFromHere(byte output, CancellationToken cancellationToken)
        {
            // Gives up quietly when the source setting, this output's row, the USB list item or
            // the device's support for the key is missing.
            if (this.schema.Settings.FirstOrDefault(a => a.Key == "source.primary") is not { } source
                || this.Ports.FirstOrDefault(a => a.Output == output)?.Settings.FirstOrDefault(a => a.SettingId == source.Id) is not { } row
                || row.Items.FirstOrDefault(a => a.Key == "source.usb") is not { } usb
                || !this.IsWired(row.Key))
            {
                return;
            }

            uint value = (uint)usb.Value;

            // With edits pending, editing off or the show image scanning, only the row's selection
            // moves to USB; nothing is saved.
            if (this.HasUnsavedChanges || !this.CanEdit || this.IsUnsettled)
            {
                row.SelectedItem = usb;
                return;
            }

            // The device already sources this output from USB.
            if (this.savedValues.TryGetValue(row.Key, out uint saved) && saved == value)
            {
                return;
            }

            // A save of this one key, reported through SaveResult like any other.
            await this.SaveChanges(new Dictionary<DinPixieConfigKey, uint> { [row.Key] = value }, cancellationToken);
        }
    }
}
