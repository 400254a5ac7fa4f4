/*
 * Turns the unit's link and live state into what the page shows. RefreshLink runs on the unit's
 * Changed event and RefreshLive on StateChanged, both moved to the UI thread by the constructor.
 * RefreshLive ends by handing the state to ObserveDeviceState, so a new device revision can raise
 * a banner or start a quiet reload. Source names and running status both come from the list of the
 * schema setting with id 17, matched on the output's raw source value. Where that setting or its
 * list is missing, names fall back to the number and running status to unknown.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Shows the link's state, and whether the device's schema matches the page's.
        /// </summary>
        private void RefreshLink()
        {
            // The unit's USB-fed outputs can change with the link, so setup notes and test
            // availability are redone first.
            this.RefreshSetupNotes();

            DinPixieUnitSnapshot snapshot = this.dinPixieUnit.Snapshot;

            this.IsStale = snapshot.IsStale;
            this.LinkSummary = this.Translate(this.IsStale ? "DinPixieV2_NotInSync" : "DinPixieV2_InSync");
            // Null hides the text. It is shown only when the device reported a hash that differs
            // from the page's schema hash; no hash from the device counts as a match.
            this.SchemaMismatchMessage = snapshot.SchemaHash is not uint device || device == this.schema.SchemaHash ? null! : this.Format("DinPixieV2_SchemaMismatch", device, this.schema.SchemaHash);
        }

        /// <summary>
        /// Shows each output's live source and refresh rate, and each DMX input's rate.
        /// </summary>
        private void RefreshLive()
        {
            // A state without a snapshot is treated as no state, so every port below is blanked
            // and every DMX input shows no signal.
            DinPixieDeviceState? state = this.dinPixieUnit.State is { HasSnapshot: true } current ? current : null;

            foreach (DinPixieV2PortViewModel port in this.Ports)
            {
                // Only outputs 0 and 1 get live data; higher outputs are cleared the same way as
                // when there is no state.
                if (state is null || port.Output >= 2)
                {
                    port.LiveSummary = null!;
                    port.IsLive = false;
                    continue;
                }

                string source = this.OutputSourceName(state.OutputSource(port.Output).Source);
                ushort rate = state.OutputFpsX10(port.Output);
                bool? running = this.OutputSourceIsRunning(state, port.Output);
                // Only a source known to be running is live; unknown (null) and stopped both show
                // as not live.
                port.IsLive = running == true;

                // For a running source backed by DMX inputs, lists the rate of each present input
                // it draws on, joined by slashes; e.g. inputs at 400 and 441 tenths give "40 Hz /
                // 44.1 Hz".
                string? inputs = running == true && this.SourceListItem(state, port.Output) is { } item && DinPixieV2Layout.DmxInputsBySourceKey.TryGetValue(item.Key, out IReadOnlyList<int>? ports)
                    ? string.Join(" / ", ports.Where(a => state.DmxInput(a).Present).Select(a => DinPixieV2PageViewModel.FormatRate(state.DmxRateX10(a))))
                    : null;

                // Running with rates appends them; stopped appends the no-signal text; running
                // without rates, or unknown, shows the source name alone.
                port.LiveSummary = running switch { true when !string.IsNullOrEmpty(inputs) => $"{source} · {inputs}", false => $"{source} · {this.Translate("DinPixieV2_NoSignal")}", _ => source };
                // The rate is in tenths, and the decimal division keeps the tenth, e.g. 595 gives
                // 59.5; zero hides the refresh text.
                port.RefreshText = rate > 0 ? this.Format("DinPixieV2_StripRefresh", rate / 10M) : null!;
            }

            foreach (DinPixieV2DmxInputViewModel input in this.DmxInputs)
            {
                // Present can only be true when there is a state, so the rate lookup below always
                // has one.
                bool present = state?.DmxInput(input.Input).Present ?? false;
                input.IsPresent = present;
                input.Summary = present ? DinPixieV2PageViewModel.FormatRate(state!.DmxRateX10(input.Input)) : this.Translate("DinPixieV2_NoSignal");
            }

            // CanSave and the blocked message depend on the scanning flag, so the full redraw runs
            // only when that flag flips, not on every state tick.
            if (this.IsUnsettled != this.wasSettling)
            {
                this.wasSettling = this.IsUnsettled;
                this.RefreshActions();
            }

            // Passes null when there is no snapshot, which ObserveDeviceState ignores.
            this.ObserveDeviceState(state);
        }

        /// <summary>
        /// Whether the output's primary source is delivering; null where the source is not
        /// known.
        /// </summary>
        private bool? OutputSourceIsRunning(DinPixieDeviceState state, int output)
        {
            // Reason value named Disabled: an output with it is never reported running, even while
            // its source delivers.
            const byte Disabled = 3;

            DinPixieOutputSource selected = state.OutputSource(output);

            if (this.SourceListItem(state, output) is not { } sourceItem)
            {
                // A source value missing from the list is unknown, not stopped.
                return null;
            }

            // USB uses the unit's per-output stream flag; a show counts only while playing and
            // with this output's bit set in its output mask (output 1 checks bit value 2); a DMX
            // source runs when any of its inputs is present; any other key is unknown.
            bool? running = sourceItem.Key switch
            {
                "source.usb" => state.UsbStream(output),
                "source.show" => state.Show.Playing && (state.Show.Outputs & (1 << output)) != 0,
                _ => DinPixieV2Layout.DmxInputsBySourceKey.TryGetValue(sourceItem.Key, out IReadOnlyList<int>? ports) ? ports.Any(a => state.DmxInput(a).Present) : (bool?)null,
            };

            // Unknown stays unknown whatever the reason.
            return running.HasValue ? selected.Reason != Disabled && running.Value : null;
        }

        private DinPixieListItem? SourceListItem(DinPixieDeviceState state, int output)
        {
            if (this.schema.FindSetting(17) is not { } tables || !this.schema.Lists.TryGetValue(tables.List, out IReadOnlyList<DinPixieListItem>? values))
            {
                return null;
            }

            // The first list item whose value equals the output's raw source value; null when none
            // does.
            return values.FirstOrDefault(a => a.Value == state.OutputSource(output).Source);
        }

        /// <summary>
        /// A rate in tenths of a hertz, in hertz.
        /// </summary>
        private static string FormatRate(ushort rateX10)
        {
            // The 0.# pattern drops a zero tenth, e.g. 600 gives "60 Hz" and 255 gives "25.5 Hz".
            return string.Format(CultureInfo.CurrentCulture, "{0:0.#} Hz", rateX10 / 10M);
        }

        /// <summary>
        /// Names a primary source value from the schema's list; the raw number where it has
        /// no name.
        /// </summary>
        private string OutputSourceName(byte value)
        {
            if (this.schema.FindSetting(17) is not { } tables || !this.schema.Lists.TryGetValue(tables.List, out IReadOnlyList<DinPixieListItem>? values))
            {
                return value.ToString(CultureInfo.CurrentCulture);
            }

            DinPixieListItem? match = values.FirstOrDefault(a => a.Value == value);
            return match is null ? value.ToString(CultureInfo.CurrentCulture) : match.Name;
        }
    }
}
