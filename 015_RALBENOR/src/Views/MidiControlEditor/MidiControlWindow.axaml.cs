/*
 * Connects three MIDI zones (low, medium, high) for one attribute to MIDI learn and to the stored
 * automation mappings. Param makes the zones behave as a group: selecting one deselects the others
 * and starts learning for that zone's target. Preset subscribes to captured mappings and, on each
 * capture, rebuilds all three zone labels through RefreshPresetDisplay. Each zone's target id
 * comes from GuidHelper.FromString applied to attributeName plus a zone suffix. The same string is
 * built both when learning and when looking a mapping up. Subscriptions are added to the caller's
 * CompositeDisposable, and disposing it ends them.
 */
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Controls.FaderAttributes;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;


namespace RALBENOR.Views.MidiControlEditor
{
    internal static class MidiControlWindowSubscriptions
    {
        public static void Param(MidiZoneState lowZone, MidiZoneState mediumZone, MidiZoneState hiZone, Data.Services.IMidiLearnService midiLearnService, string attributeName, string paramName, CompositeDisposable disposables)
        {
            SubscribeParamZone(lowZone, "RangeLow", mediumZone, hiZone, midiLearnService, attributeName, paramName, disposables);
            SubscribeParamZone(mediumZone, "RangeMedium", lowZone, hiZone, midiLearnService, attributeName, paramName, disposables);
            SubscribeParamZone(hiZone, "RangeHi", lowZone, mediumZone, midiLearnService, attributeName, paramName, disposables);
        }

        public static void Preset(MidiZoneState lowZone, MidiZoneState mediumZone, MidiZoneState hiZone, Data.Services.IMidiLearnService midiLearnService, Data.Services.IConfigurationStore configurationStore, string attributeName, CompositeDisposable disposables)
        {
            // Only refreshes labels; starting a learn is left to the Param subscriptions.
            midiLearnService.MidiMappingCaptured
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => RefreshPresetDisplay(lowZone, mediumZone, hiZone, configurationStore, attributeName))
                .DisposeWith(disposables);
        }

        public static void RefreshPresetDisplay(MidiZoneState lowZone, MidiZoneState mediumZone, MidiZoneState hiZone, Data.Services.IConfigurationStore configurationStore, string attributeName)
        {
            var mappings = configurationStore.Current.ShowAutomations;
            // With no mappings, every zone shows the placeholder and is deselected.
            if (mappings is null)
            {
                lowZone.Text = "---";
                mediumZone.Text = "---";
                hiZone.Text = "---";
                lowZone.IsSelected = false;
                mediumZone.IsSelected = false;
                hiZone.IsSelected = false;
                return;
            }
            UpdatePresetDisplayZone(lowZone, "RangeLow", attributeName, mappings);
            UpdatePresetDisplayZone(mediumZone, "RangeMedium", attributeName, mappings);
            UpdatePresetDisplayZone(hiZone, "RangeHi", attributeName, mappings);
        }

        private static void SubscribeParamZone(MidiZoneState zone, string zoneSuffix, MidiZoneState otherZone1, MidiZoneState otherZone2, Data.Services.IMidiLearnService midiLearnService, string attributeName, string paramName, CompositeDisposable disposables)
        {
            // Only changes to true pass the filter. Clearing the other two zones below therefore
            // never starts a learn for them. WhenAnyValue also emits the current value on
            // subscribe, so a zone that is already selected begins learning immediately.
            zone.WhenAnyValue(z => z.IsSelected)
                .Where(isSelected => isSelected)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    otherZone1.IsSelected = false;
                    otherZone2.IsSelected = false;

                    // The id and the Attributes path are derived from attributeName and
                    // zoneSuffix. UpdatePresetDisplayZone builds the same id string for its
                    // lookup.
                    var target = new LearnTarget(
                        Utils.GuidHelper.FromString($"{attributeName}_{zoneSuffix}"),
                        $"{paramName} {zoneSuffix}",
                        $"Attributes/{attributeName}",
                        AutomationScope.Show,
                        AutomatableKind.AttributeRange);

                    midiLearnService.BeginLearn([target]);
                })
                .DisposeWith(disposables);
        }

        private static void UpdatePresetDisplayZone(MidiZoneState zone, string zoneSuffix, string attributeName, IReadOnlyList<AutomationMapping> mappings)
        {
            var targetId = Utils.GuidHelper.FromString($"{attributeName}_{zoneSuffix}");
            // If no mapping matches, null Midi is passed to GetMidiControlName for the label.
            var mapping = mappings.FirstOrDefault(m => m.TargetId == targetId);
            zone.Text = MidiUtils.GetMidiControlName(mapping?.Midi, true);
            // Clearing the selection here does not start a new learn, because SubscribeParamZone
            // reacts only to true.
            zone.IsSelected = false;
        }
    }
}
