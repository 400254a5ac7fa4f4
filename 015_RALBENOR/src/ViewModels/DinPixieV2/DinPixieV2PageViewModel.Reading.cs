using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Stops a row offering what the setting it shares lines with has taken.
        /// </summary>
        private void ApplyDistinctFrom()
        {
            // Each row's excluded set is rebuilt from scratch on every refresh, so stale
            // exclusions never linger.
            foreach (DinPixieV2SettingRowViewModel setting in this.allRows)
            {
                if (this.schema.FindSetting(setting.SettingId) is not { DistinctFrom: not null and not [] } definition)
                {
                    continue;
                }

                var excluded = new HashSet<uint>();

                foreach (ushort otherId in definition.DistinctFrom)
                {
                    // The other setting is looked up under this row's output, or under 255 if that
                    // setting is global. Draft values the page doesn't hold are skipped.
                    if (this.schema.FindSetting(otherId) is { } otherDefinition
                        && this.draftValues.TryGetValue(DinPixieV2PageViewModel.Key(otherDefinition, setting.Output), out uint other))
                    {
                        excluded.Add(other);
                    }
                }

                setting.Exclude(excluded);
            }
        }

        /// <summary>
        /// Puts one row down for where it is currently used: its value, whether it can be
        /// changed or seen, what the device holds, and any cap the last check reported.
        /// </summary>
        private void SetupSetting(DinPixieV2SettingRowViewModel setting, bool ready)
        {
            // When there is no draft, draft is 0 and 0 is applied to the row. The row is then
            // hidden because haveDraft is false.
            bool haveDraft = this.draftValues.TryGetValue(setting.Key, out uint draft);
            bool haveSaved = this.savedValues.TryGetValue(setting.Key, out uint saved);
            setting.ApplyDraft(draft);
            setting.IsEnabled = ready && setting.IsWritable;
            setting.IsVisible = haveDraft && !this.notApplicable.Contains(setting.Key) && this.IsShown(setting) && !DinPixieV2Layout.NeverShown.Contains(setting.SettingId);
            // A draft with no device value counts as modified too.
            setting.IsModified = haveDraft && (!haveSaved || saved != draft);
            setting.ShowsChangeMarker = setting.IsModified && setting.ShowsLabel;
            setting.DeviceValueText = setting.IsModified && haveSaved ? this.Format("DinPixieV2_DeviceValue", setting.Format(saved, this.Translate)) : null!;

            // Uses the first clamp the last check reported for this exact key. Clamps for other
            // outputs never match.
            if (this.clamps.Where(a => a.Id == setting.Key.Id && a.Output == setting.Key.Output).Select(a => (DinPixieClamp?)a).FirstOrDefault() is { } clamp)
            {
                string? limiter = this.LimitersOrNull(clamp, this.draftValues, this.notApplicable);
                setting.ClampNote = limiter is not null
                    ? this.Format("DinPixieV2_WillBeCappedBy", setting.Format(clamp.Applied, this.Translate), limiter)
                    : this.Format("DinPixieV2_WillBeCapped", setting.Format(clamp.Applied, this.Translate));
            }
            else
            {
                setting.ClampNote = null!;
            }
        }

        /// <summary>
        /// Whether a setting is shown for what its parent setting is set to; settings without
        /// a parent are always shown.
        /// </summary>
        private bool IsShown(DinPixieV2SettingRowViewModel setting)
        {
            // A child setting shows only when its parent on the same output is nonzero. A missing
            // parent value hides it.
            if (!DinPixieV2Layout.ShownWhen.TryGetValue(setting.SettingId, out ushort parent))
            {
                return true;
            }

            return this.draftValues.TryGetValue(new(parent, setting.Key.Output), out uint value) && value != 0;
        }

        /// <summary>
        /// What is standing in the way, named for someone who does not know the two numbers
        /// stand for the same setting.
        /// </summary>
        private string? LimitersOrNull(DinPixieClamp clamp, IReadOnlyDictionary<DinPixieConfigKey, uint> values, IReadOnlySet<DinPixieConfigKey> parked)
        {
            // Only reason 4 names the settings that caused the cap. Any other reason returns null
            // and falls back to the generic wording.
            const byte OutOfHeadroom = 4;

            if (clamp.Reason != OutOfHeadroom
                || this.schema.FindSetting(clamp.Id) is not { LimitedBy: { Count: > 0 } limiters })
            {
                return null;
            }

            // Limiters that don't apply, or that have no value, are left out. If none are left,
            // the result is null.
            List<string> described = limiters
                .Select(a => new DinPixieConfigKey(a, clamp.Output))
                .Where(a => values.ContainsKey(a) && !parked.Contains(a))
                .Select(a => this.Format("DinPixieV2_LimitCause", this.Translate(DinPixieV2Layout.SettingLabelKey(a.Id)), this.Format(a, values[a])))
                .ToList();

            return described.Count == 0 ? null : string.Join(this.Translate("DinPixieV2_LimitCauseJoin"), described);
        }

        /// <summary>
        /// Names a setting as the page's lists name it.
        /// </summary>
        private string Describe(DinPixieConfigKey key)
        {
            // A setting the schema doesn't know is named by its hex id, for example 0x0011.
            string name = this.schema.FindSetting(key.Id) is null ? $"0x{key.Id:X4}" : this.Translate(DinPixieV2Layout.SettingLabelKey(key.Id));
            // Output 255 marks a device-wide setting, so no output title is put in front of it.
            return key.Output == 255 ? name : this.Format("DinPixieV2_ResultItem", this.Format("DinPixieV2_OutputTitle", key.Output + 1), name);
        }

        /// <summary>
        /// A value the way its row shows it. Left to the raw number when there is no row for
        /// it.
        /// </summary>
        private string Format(DinPixieConfigKey key, uint value)
        {
            // Looks first for a row with the exact key, then for any row with the same setting.
            // This lets a global value borrow a per-output row's formatting.
            return this.allRows.FirstOrDefault(a => a.Key == key)?.Format(value, this.Translate)
                   ?? this.allRows.FirstOrDefault(a => a.SettingId == key.Id)?.Format(value, this.Translate)
                   ?? value.ToString(global::System.Globalization.NumberFormatInfo.CurrentInfo);
        }

        /// <summary>
        /// Shows a banner above the page; canReload offers a reload beside it.
        /// </summary>
        private void NoteBehindTheTimes(string template, string? argument = null, bool canReload = false)
        {
            // Only RejectAll marks a banner as a rejection. Every plain banner clears that flag,
            // so a later clean check won't remove it.
            this.bannerIsRejection = false;
            this.bannerTemplate = template;
            this.bannerArgument = argument;
            this.CanReload = canReload;
            this.Banner = this.Format(template, argument ?? string.Empty);
        }

        /// <summary>
        /// Takes the banner away.
        /// </summary>
        private void ClearBanner()
        {
            this.bannerIsRejection = false;
            this.bannerTemplate = null;
            this.bannerArgument = null;
            this.CanReload = false;
            this.Banner = null!;
        }
    }
}
