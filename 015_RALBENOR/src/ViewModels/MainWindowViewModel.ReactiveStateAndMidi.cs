/*
 * Connects MIDI, VST plugin and automation input to the main window's view models, and reports
 * shown fixtures and UI actions to analytics. Incoming VST program picks open a bank and program
 * after a license check and bounds checks. In learn mode, MIDI events are handed to the learn
 * service and the affected faders and control labels are refreshed. Automation values reach fader
 * attributes by matching target Guids built from channel names plus a range-zone suffix. The
 * global automation mappings are loaded once, and later changes are throttled and handled on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using RalvoVo.Contracts.Analytics;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Models;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Controls.FaderAttributes;
using RALBENOR.ViewModels.Show;
using RALBENOR.VstPlugin;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;

public partial class MainWindowViewModel : RalbenorBaseViewModel, IMainWindowViewModel
{
    #region Reactive state

    /// <summary>
    /// Each [Reactive] field below gets a generated property from ReactiveUI.SourceGenerators that
    /// raises change notifications, so bindings and WhenAnyValue pipelines follow it.
    /// </summary>
    [Reactive]
    private ObservableCollection<IFixturesLogicalGroupViewModel> _fixtureManagerGroups;

    [Reactive]
    private int _selectedOscillationTabIndex;

    [Reactive]
    private bool _showLedMappingTab;

    [Reactive]
    private bool _artNetEnabled;

    [Reactive]
    private bool _usbEnabled;

    [Reactive]
    private int _soundLevel;

    [Reactive]
    private int _soundAttack;

    [Reactive]
    private int _soundRelease;

    [Reactive]
    private int _soundBandIndex;

    [Reactive]
    private AudioTrigger _selectedAudioTrigger;

    [Reactive]
    private IFaderAttributeViewModel _displayedAttributes;

    [Reactive]
    private bool _automationLearning;

    [Reactive]
    private bool _carryOverEdits;

    [Reactive]
    private bool _isLiveJumpNoticeVisible;

    [Reactive]
    private bool _isSavedPillVisible;

    [Reactive]
    private string _savedPillText;

    [Reactive]
    private bool _isSaveFailedPillVisible;

    [Reactive]
    private string _lastSavedText;

    [Reactive]
    private bool _isMidiTurnedOnNoticeShown;

    [Reactive]
    private bool _canAddOrRemoveToOscillation;

    [Reactive]
    private bool _isQuickStartGridVisible;

    [Reactive]
    private bool _isFadersGridVisible;

    #endregion

    #region Midi

    private void OnVstProgramPick(VstProgramPick pick)
    {
        // The breadcrumb is dropped before the license check, so refused picks are recorded too.
        Breadcrumbs.Drop("MIDI", "VstProgramPick", $"{pick.Bank}:{pick.Program}");

        // Without the license flag the pick only sets a localized status message, and no program
        // is opened.
        if (!Services.LicenseGate.CanSwitchVstBanksAndPrograms)
        {
            Status = Localization.FindLocalizedStringOrReturnTheKey(
                "BankAndProgamSwitchingFromVstPluginLimitedByLicense"
            );
            return;
        }

        var pvm = ProgramViewModel;

        // A missing program view model, a missing bank list or a bank index outside 0..Count-1
        // ends the call silently. For example, with 3 banks, Bank 3 is ignored.
        if (
            pvm?.Banks is not { } banks
            || pick.Bank < 0
            || pick.Bank >= banks.Count
        )
            return;

        var bank = banks[pick.Bank];
        // The program index is checked against the chosen bank's own list, so Program 5 in a bank
        // of 4 programs does nothing.
        if (pick.Program < 0 || pick.Program >= bank.Programs.Count)
            return;

        pvm.Open(bank, bank.Programs[pick.Program]);
    }

    private void ApplyFaderValueFromAutomation(Guid faderId, byte value)
    {
        // Finds the fader by Id in the presenter cache. A null cache or an unknown Id leaves every
        // fader unchanged.
        var fader = _fixturePresenterCache?.AllFaders.FirstOrDefault(f =>
            f.Id == faderId
        );

        if (fader == null)
            return;

        // The value is set while IsMoved is true and IsMoved is reset right after, so code run
        // inside SetFaderValueByUserAction sees the fader as moved and no later reader does.
        fader.IsMoved = true;
        fader.SetFaderValueByUserAction(value);
        fader.IsMoved = false;
    }

    /// <summary>
    /// Picks the program for a MIDI program change. Id modes look up the stored active bank's
    /// program at index change.Value and match by its Id. Index lookup is the fallback, or the only
    /// path for any other mode. Returns null when nothing matches.
    /// </summary>
    private IProgramViewModel? PreselectProgram(
        ProgramChange change,
        IReadOnlyList<IProgramViewModel> programs
    )
    {
        // With no settings the mode defaults to IdWithFallback.
        var mode =
            AppSettings?.ProgramSelectionMode
            ?? ProgramSelectionMode.IdWithFallback;

        if (
            mode
            is ProgramSelectionMode.Id
                or ProgramSelectionMode.IdWithFallback
        )
        {
            // A missing store, config or bank, or an index past the stored programs, all give a
            // null Id and skip to the fallback.
            var rememberedId = _configStore
                ?.Current?.ActiveBank?.Programs.ElementAtOrDefault(change.Value)
                ?.Id;

            // An empty Guid is treated as no remembered program.
            if (rememberedId is { } programId && programId != Guid.Empty)
            {
                var remembered = programs.FirstOrDefault(p => p.Id == programId);
                if (remembered is not null)
                    return remembered;
            }

            // Strict Id mode never falls back to the index, so a program change that matches no Id
            // returns null.
            if (mode == ProgramSelectionMode.Id)
                return null;
        }

        // Fallback by position. With 4 programs, Value 2 returns programs[2], while Value 4 or -1
        // returns null.
        if (change.Value < 0 || change.Value >= programs.Count)
            return null;

        return programs[(int)change.Value];
    }

    /// <summary>
    /// Only the learn path does work here. Outside learn mode the event is recorded as a breadcrumb
    /// and nothing else happens, and in learn mode nothing runs past the return below.
    /// </summary>
    public void OnMidiEvent(MidiEventRalbenor e)
    {
        Breadcrumbs.Drop("MIDI", "MidiEvent", $"{e.Type}:{e.Id}:{e.Value}");

        if (AutomationLearning)
        {
            var midiLearnService = _midiLearnService;
            if (midiLearnService.IsLearning)
            {
                // The targets are read before CaptureMidiEvent, so the list used below is the one
                // in force when this event arrived.
                var learnTargets = midiLearnService.TargetsInLearnMode;

                midiLearnService.CaptureMidiEvent(e);

                var faders = ShowManager?.LoadedShow?.Faders;
                if (faders is not null)
                {
                    // Only fader targets are refreshed from show state. The set makes the Contains
                    // check per fader constant-time.
                    var mappedIds = learnTargets
                        .Where(t => t.Kind == AutomatableKind.Fader)
                        .Select(t => t.Id)
                        .ToHashSet();

                    FaderRefresh.FromShowState(
                        faders.Where(f => mappedIds.Contains(f.Id)),
                        _configStore?.Current,
                        _fixtureStore.Current.Fixtures
                    );
                }

                // For button targets the matching MIDI control is found by turning each control's
                // name into a Guid with GuidHelper.FromString and comparing it to the target Id.
                // Its label is then built straight from this event's type, channel and id.
                foreach (var target in learnTargets.Where(t => t.Kind == AutomatableKind.Button))
                {
                    foreach (var (knobName, knob) in _midiControls)
                    {
                        if (
                            GuidHelper.FromString(knobName) != target.Id
                            || knob is null
                        )
                            continue;

                        var mapping = new MidiMappingData(e.Type, e.Channel, e.Id);
                        knob.RefreshMidiControlName(mapping);

                        // Only the first matching control is relabelled for each target.
                        break;
                    }
                }
            }

            return;
        }
    }

    // RefreshVstWindowConditional (another version's VST window refresh: PresetCaptureController,
    // ShowKeyHandler and RefreshFeedAndSendToUsb exist nowhere, and nothing calls it) is left out.

    internal void RefreshAttributeValueAndFader(
        AutomationWiringService wiring,
        Guid willGenerateMidiEvent
    )
    {
        // Registers a callback so that each value the wiring reports for this Guid is routed
        // through UpdateAttributeViewModelValue.
        wiring.RegisterAttributeRange(
            willGenerateMidiEvent,
            val => UpdateAttributeViewModelValue(willGenerateMidiEvent, val)
        );
    }

    /// <summary>
    /// Routes an automation value to the first attribute whose derived Guid equals targetId, and
    /// stops there. The search order is the range, gobo, beam and misc collections, then the RGB
    /// colour faders, pan, tilt, the shutter range Guids and finally each gobo wheel's speed
    /// channel. A target that matches none is ignored.
    /// </summary>
    private void UpdateAttributeViewModelValue(Guid targetId, double dmxValue)
    {
        var attrVM = FaderAttributeViewModel;

        if (TryUpdateRangeCollection(attrVM.RangeAttributes, targetId, dmxValue))
            return;
        if (TryUpdateRangeCollection(attrVM.GoboAttributes, targetId, dmxValue))
            return;
        if (TryUpdateRangeCollection(attrVM.BeamAttributes, targetId, dmxValue))
            return;
        if (TryUpdateRangeCollection(attrVM.MiscAttributes, targetId, dmxValue))
            return;

        foreach (var ci in attrVM.RgbManager.ColorFaders)
        {
            if (TryUpdateRange(ci.Fader, targetId, dmxValue))
                return;
        }

        if (TryUpdateRange(attrVM.PanTiltAttributeManager.PanViewModel, targetId, dmxValue))
            return;
        if (TryUpdateRange(attrVM.PanTiltAttributeManager.TiltViewModel, targetId, dmxValue))
            return;

        if (
            GuidHelper.FromString("Shutter_RangeLow") == targetId
            || GuidHelper.FromString("Shutter_RangeMedium") == targetId
            || GuidHelper.FromString("Shutter_RangeHi") == targetId
        )
        {
            // Shutter targets set the strobe percent, clamped to 0..100 whichever zone matched, so
            // 150 becomes 100.
            attrVM.StrobeManager.StrobePercentDisplay = Math.Clamp(dmxValue, 0, 100);
            return;
        }

        foreach (var wheel in attrVM.GoboManager.Wheels)
        {
            var speedRange = wheel.SpeedChannelType.ToString();
            // Each wheel clamps to its own PercentMin..PercentMax before matching. With a 0..100
            // range, 130 becomes 100 and -5 becomes 0.
            var percentValue = Math.Clamp(dmxValue, wheel.PercentMin, wheel.PercentMax);

            if (
                GuidHelper.FromString(speedRange + "_RangeLow") == targetId
                || GuidHelper.FromString(speedRange + "_RangeMedium") == targetId
                || GuidHelper.FromString(speedRange + "_RangeHi") == targetId
            )
            {
                wheel.SpeedPercent = percentValue;
                return;
            }
        }
    }

    /// <summary>
    /// Returns true at the first item that accepted the target, and later items are not examined.
    /// </summary>
    private static bool TryUpdateRangeCollection(
        IEnumerable<IFaderRangeAttributeViewModel> collection,
        Guid targetId,
        double dmxValue
    )
    {
        foreach (var item in collection)
        {
            if (TryUpdateRange(item, targetId, dmxValue))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The three zone Guids come from the channel type name plus the suffixes "_RangeLow",
    /// "_RangeHi" and "_RangeMedium". They are tested in that order, and a match sets the clamped
    /// percent for that zone.
    /// </summary>
    private static bool TryUpdateRange(
        IFaderRangeAttributeViewModel item,
        Guid targetId,
        double dmxValue
    )
    {
        var channelName = item.ChannelType.ToString();
        // The value is clamped to the item's own percent bounds before it is used, and again only
        // when a zone matches.
        var percentValue = Math.Clamp(dmxValue, item.PercentMin, item.PercentMax);

        if (GuidHelper.FromString(channelName + "_RangeLow") == targetId)
        {
            item.SetPercentFromZone(percentValue, RangeZone.Low);
            return true;
        }

        if (GuidHelper.FromString(channelName + "_RangeHi") == targetId)
        {
            item.SetPercentFromZone(percentValue, RangeZone.Hi);
            return true;
        }

        if (GuidHelper.FromString(channelName + "_RangeMedium") == targetId)
        {
            item.SetPercentFromZone(percentValue, RangeZone.Medium);
            return true;
        }

        return false;
    }
    #endregion

    /// <summary>
    /// The favourites kept in the preferences become the Favourites panel's presenters, as the
    /// first commit's preferences load did (PreferencesScope.CreatePresenter, FavouritesLoadScope.Apply).
    /// </summary>
    private void LoadFavourites(RALBENOR.Data.Preferences preferences)
    {
        // A null Favourites list gives an empty collection. Each entry becomes a fixture record
        // with a fresh Guid, universe 0 and start channel 0. A ChannelCount of 0 falls back to the
        // number of channel names, so 4 names give 4. Channels are numbered 0..n-1 with function
        // Unknown.
        FixturesViewModel.Favourites = new ObservableCollection<FixturePresenter>((preferences.Favourites ?? []).Select(entry => new FixturePresenter(
                                new FixtureRecord
                                {
                                    Id = Guid.NewGuid(),
                                    Name = entry.FixtureName,
                                    Universe = 0,
                                    Manufacturer = entry.Manufacturer,
                                    Mode = entry.Mode,
                                    Color = entry.Color,
                                    DatabaseId = entry.DatabaseId,
                                    IsFavourite = true,
                                    StartChannel = 0,
                                    ChannelCount = entry.ChannelCount > 0 ? entry.ChannelCount : (ushort)entry.ChannelNames.Length,
                                    Channels = System.Collections.Immutable.ImmutableArray.ToImmutableArray(entry.ChannelNames.Select((name, i) => new ChannelRecord(Guid.NewGuid(), (ushort)i, new LedChannelMetadata { Name = name, Function = ChannelType.Unknown }, name))),
                                    Source = entry.Source,
                                },
                                null,
                                _dataConverter,
                                null,
                                null,
                                Localization,
                                null,
                                null,
                                null)));
        // The groups are rebuilt after the collection is replaced, so they are built from the new
        // presenters.
        FixturesViewModel.RebuildFavouriteGroups();
        foreach (var p in FixturesViewModel.Favourites)
        {
            // Click handlers are attached to every presenter in the new collection.
            p.OnClick += FixturesViewModel.OnFavouriteClick;
        }
    }

    private void CheckForTurnedOnMidi() { }

    // The global mappings' load; the remote-control mappings are restored after it (see CompleteDeferredInitialization).
    private Task _automationMappingsLoad = Task.CompletedTask;

    private void InitializeAutomationMappings()
    {
        // The continuation runs when LoadAsync completes, and the resulting task is kept so later
        // initialization can wait for it.
        _automationMappingsLoad = _globalAutomationService.LoadAsync().ContinueWith(OnAutomationMappingsLoaded);

        // A burst of mapping changes within 50 ms gives one call with the last value. It is
        // marshalled to the UI thread, and the subscription is disposed with the view model's
        // Disposables.
        _globalAutomationService
            .MappingsChanged.Throttle(
                TimeSpan.FromMilliseconds(50),
                Services.Schedulers.Time
            )
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnAutomationMappingsChanged)
            .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Relabels every knob and button from the current global mappings by target name. A control
    /// with no mapping gets a null MIDI mapping passed in, and null entries are skipped.
    /// </summary>
    private void RefreshMidiControlNames()
    {
        foreach (var (knobName, knob) in _midiControls)
        {
            if (knob is null)
                continue;

            var mapping = _globalAutomationService.FindMappingByTargetName(knobName);
            knob.RefreshMidiControlName(mapping?.Midi);
        }

        foreach (var (buttonName, button) in _midiButtons)
        {
            if (button is null)
                continue;

            var mapping = _globalAutomationService.FindMappingByTargetName(buttonName);
            button.RefreshMidiControlName(mapping?.Midi);
        }
    }

    internal void TrackEvent(
        AnalyticsEventDef analyticsEvent,
        string group,
        Dictionary<string, object?>? extra = null,
        string? detail = null
    )
    {
        // Any exception from resolving the analytics service or tracking is swallowed, so
        // analytics never reaches the caller.
        try
        {
            // Entries in extra are copied over these defaults, so an extra "page" or "group" key
            // replaces them.
            var properties = new Dictionary<string, object?>
            {
                ["page"] = "main",
                ["group"] = group,
            };

            if (extra is not null)
            {
                foreach (var (key, value) in extra)
                    properties[key] = value;
            }

            App.ServiceProvider
                .GetRequiredService<IAnalyticsService>()
                .Track(analyticsEvent, properties, detail);
        }
        catch { }
    }

    /// <summary>
    /// Sends one FixtureInShow event per fixture, so a show with 12 fixtures sends 12 events.
    /// </summary>
    private static void TrackShowLoaded(
        IAnalyticsService analytics,
        IReadOnlyCollection<FixtureRecord> fixtures
    )
    {
        foreach (var f in fixtures)
        {
            var extra = new Dictionary<string, object?>
            {
                ["page"] = "main",
                ["group"] = "show_load",
                ["source"] = f.Source.ToString(),
                ["channel_count"] = (int)f.ChannelCount,
                ["universe"] = (int)f.Universe,
            };

            // Database and GDTF fixtures add their catalogue identity, and manual fixtures add
            // their name and channel functions. Any other source keeps only the base fields.
            switch (f.Source)
            {
                case FixtureSource.Gdtf:
                case FixtureSource.Database:
                    extra["database_id"] = f.DatabaseId.ToString();
                    extra["manufacturer"] = f.Manufacturer;
                    extra["mode"] = f.Mode;
                    break;

                case FixtureSource.Manual:
                    extra["name"] = f.Name;
                    extra["channel_types"] = f.Channels
                        .Select(c => c.Metadata.Function.ToString())
                        .ToArray();
                    break;
            }

            analytics.Track(AnalyticsEvents.FixtureInShow, extra);
        }
    }
}
