/*
 * Holds the captured state behind the main window view model's event handlers, LINQ predicates and
 * asynchronous workflows, each small class pairing a captured value with the owner view model. The
 * handler class reacts to program selection, tile moves, audio triggers, master and fade sliders
 * and MIDI messages. It forwards each to an owner method or raises a property change on the owner.
 * The predicate classes compare a captured id, level or mode against each candidate, and action
 * classes replay a captured selection or navigation later. Two state machines run the async paths:
 * adding the selected oscillator to the library, and loading preferences and then rebuilding
 * favourites on the UI thread.
 */
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Models;
using RALBENOR.Models.Enums;
using RALBENOR.Models.Universe;
using RALBENOR.Rendering.Core;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Show;
using CommunityToolkit.Diagnostics;
using DynamicData;
using DynamicData.Binding;
using RALBENOR.DependencyInjection;
using RALBENOR.Audio;
using RalvoVo.Contracts.Analytics;
using RALBENOR.Merge;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.ViewModels
{
    public partial class MainWindowViewModel : RalbenorBaseViewModel, IMainWindowViewModel, INotifyPropertyChanged, IPageNavigator, IShowSessionParticipant
    {
        private sealed partial class fnp
        {
            /// <summary>
            /// Each notification ends in the same single call on the owner, whatever ids the list
            /// holds.
            /// </summary>
            internal void i(System.Collections.Generic.IReadOnlyList<System.Guid> ids)
            {
                jyx.aj();
            }
            internal RALBENOR.Merge.IMergeService j() => jyy.MergeService;
            /// <summary>
            /// Any change of the selected program, and (below) any property change it raises,
            /// re-announces SelectedProgramFadeIn so bindings re-read it.
            /// </summary>
            internal void k(RALBENOR.ViewModels.Show.IProgramViewModel program)
            {
                ReactiveUI.IReactiveObjectExtensions.RaisePropertyChanged<MainWindowViewModel>(jyx, "SelectedProgramFadeIn");
            }
            internal void l(System.ComponentModel.PropertyChangedEventArgs args)
            {
                ReactiveUI.IReactiveObjectExtensions.RaisePropertyChanged<MainWindowViewModel>(jyx, "SelectedProgramFadeIn");
            }
            /// <summary>
            /// Only tiles whose item is a fixtures logical group are moved, by group id and target
            /// index; any other tile type is ignored.
            /// </summary>
            internal void m(RALBENOR.Avalonia.Views.Controls.TileMove move)
            {
                if (move.Item is RALBENOR.ViewModels.Show.IFixturesLogicalGroupViewModel group)
                {
                    jyx.MoveGroup(group.Id, move.ToIndex);
                }
            }
            /// <summary>
            /// Completes when the owner's cm call for the parameter completes, and surfaces its
            /// exception through the returned task.
            /// </summary>
            internal async Task n(object parameter, CancellationToken cancellationToken)
            {
                await jyx.cm(parameter);
            }
            /// <summary>
            /// The bool is ignored; every notification stops the tempo, and a missing
            /// initialization service or tempo makes it a no-op through the null-conditional chain.
            /// </summary>
            internal void o(bool value)
            {
                this.jyx.Services.MergeInitializationService?.DawTempo?.Stop();
            }
            /// <summary>
            /// Unpacks the MIDI control-change tuple into target id and raw CC byte for the owner's
            /// ej call.
            /// </summary>
            internal void p((System.Guid TargetId, byte CcValue) message) => this.jyx.ej(
                    message.TargetId,
                    message.CcValue);
            /// <summary>
            /// A null trigger is ignored, and a trigger whose index already matches SoundBandIndex
            /// does nothing, so repeated triggers don't re-push audio settings.
            /// </summary>
            internal void q(RALBENOR.Audio.AudioTrigger trigger)
            {
                if (trigger == null)
                {
                    return;
                }
                // Example: SoundBandIndex 2 and a trigger with Index 5 sets the band to 5 and,
                // unless a fader's sound is being loaded, pushes 5 to every selected fader.
                if (this.jyx.SoundBandIndex != trigger.Index)
                {
                    this.jyx.SoundBandIndex = trigger.Index;
                    // While _isLoadingSoundFromFader is set, the band index still changes but is not pushed to the
                    // selected faders.
                    if (!this.jyx._isLoadingSoundFromFader)
                    {
                        this.jyx.ApplyAudioToSelectedFaders(nameof(MainWindowViewModel
                            .SoundBandIndex), trigger.Index);
                    }
                }
            }
            /// <summary>
            /// Maps an (index, triggers) pair to the first trigger with that index, or null if none
            /// matches, and stores it as SelectedAudioTrigger.
            /// </summary>
            internal void r((int Index, System.Collections.ObjectModel.ObservableCollection<RALBENOR.Audio.AudioTrigger> Triggers) selection)
            {
                var filter = new AudioTriggerIndexFilter();
                System.Collections.ObjectModel.ObservableCollection<RALBENOR.Audio.AudioTrigger> triggers;
                RALBENOR.Audio.AudioTrigger matched;
                (filter.Index, triggers) = selection;
                if (triggers == null)
                {
                    return;
                }
                matched = triggers.FirstOrDefault(filter.Matches);
                // Compared by reference, so the property is assigned only when a different
                // instance, or null in place of a trigger, was found.
                if (!ReferenceEquals(this.jyx.SelectedAudioTrigger, matched))
                {
                    this.jyx.SelectedAudioTrigger = matched;
                }
            }
            /// <summary>
            /// Logs the master speed analytics event once: the first change sets xa and later
            /// changes return early while it stays set, so dragging a slider doesn't log every
            /// step.
            /// </summary>
            internal void s(double value)
            {
                if (jyx.xa)
                {
                    return;
                }
                jyx.xa = true;
                jyx.eu(AnalyticsEvents.MasterSpeedChanged, "masters", null, null);
            }
            /// <summary>
            /// Same one-shot pattern as the speed handler, guarded by xb, for the master level.
            /// </summary>
            internal void t(double value)
            {
                if (jyx.xb)
                {
                    return;
                }
                jyx.xb = true;
                jyx.eu(AnalyticsEvents.MasterLevelChanged, "masters", null, null);
            }
            /// <summary>
            /// Same one-shot pattern, guarded by xc, for the program fade, logged under the
            /// programs and banks category.
            /// </summary>
            internal void u(double value)
            {
                if (jyx.xc)
                {
                    return;
                }
                jyx.xc = true;
                jyx.eu(AnalyticsEvents.ProgramFadeChanged, "programs_and_banks", null, null);
            }
            /// <summary>
            /// Any bank or program selection change re-announces OscillationManager, since the
            /// manager shown depends on the current selection.
            /// </summary>
            internal void v((RALBENOR.ViewModels.Show.IBankViewModel Bank, RALBENOR.ViewModels.Show.IProgramViewModel Program) selection)
            {
                ReactiveUI.IReactiveObjectExtensions.RaisePropertyChanged<MainWindowViewModel>(jyx, "OscillationManager");
            }
        }
        /// <summary>
        /// Reads the merge engine lazily through the service's provider delegate; a null provider
        /// yields null instead of throwing.
        /// </summary>
        private sealed class fnr
        {
            public RALBENOR.Services.IMergeInitializationService jyz;
            internal RALBENOR.Rendering.Core.LedMergeEngine a() => jyz.LedMergeEngineProvider?.Invoke();
        }
        /// <summary>
        /// An add and remove pair over the captured program's PropertyChanged event; removing needs
        /// the same handler instance that was added.
        /// </summary>
        private sealed class fns
        {
            public RALBENOR.ViewModels.Show.IProgramViewModel jza;
            internal void a(System.ComponentModel.PropertyChangedEventHandler handler) => ((System.ComponentModel.INotifyPropertyChanged)jza).PropertyChanged += handler;
            internal void b(System.ComponentModel.PropertyChangedEventHandler handler) => ((System.ComponentModel.INotifyPropertyChanged)jza).PropertyChanged -= handler;
        }
        /// <summary>
        /// Holds the index that the trigger selection handler searches for; Matches is an exact
        /// integer comparison.
        /// </summary>
        private sealed class AudioTriggerIndexFilter
        {
            public int Index;
            internal bool Matches(RALBENOR.Audio.AudioTrigger trigger) => trigger.Index == Index;
        }
        /// <summary>
        /// Detaches the owner's ag handler from the captured fader's RenderStateApplied; a new
        /// delegate for the same target and method equals the one added, so this removes the
        /// earlier subscription.
        /// </summary>
        private sealed class fnu
        {
            public RALBENOR.ViewModels.Show.IFaderViewModel jzc;
            public MainWindowViewModel b;
            internal void a()
            {
                jzc.RenderStateApplied -= new System.Action(this.b.ag);
            }
        }
        /// <summary>
        /// Binds a knob and its string key so a later bool notification reaches the owner's am with
        /// both.
        /// </summary>
        private sealed class fnv
        {
            public string jzd;
            public RALBENOR.Avalonia.RalbenorKnob b;
            public MainWindowViewModel c;
            internal void a(bool value)
            {
                this.c.am(jzd, this.b, value);
            }
        }
        /// <summary>
        /// Button counterpart of the knob binder, forwarding key, button and bool to the owner's
        /// al.
        /// </summary>
        private sealed class fnw
        {
            public string jze;
            public RALBENOR.Avalonia.Views.Controls.RalbenorButton b;
            public MainWindowViewModel c;
            internal void a(bool value)
            {
                this.c.al(jze, this.b, value);
            }
        }
        /// <summary>
        /// Exact double equality: 0.1 + 0.2 does not match 0.3, so callers should compare values
        /// taken from the same source.
        /// </summary>
        private sealed class fnx
        {
            public double jzf;
            internal bool a(double value) => value == jzf;
        }
        /// <summary>
        /// Each new oscillation manager replaces the SerialDisposable's content, which disposes the
        /// subscription made for the previous manager before keeping the one from bg.
        /// </summary>
        private sealed class fny
        {
            public System.Reactive.Disposables.SerialDisposable jzg;
            public MainWindowViewModel b;
            internal void a(RALBENOR.ViewModels.Show.IOscillationManagerViewModel manager) => jzg.Disposable = this.b.bg(manager);

        }
        /// <summary>
        /// Defers handling of one captured fixture store change until the action runs.
        /// </summary>
        private sealed class fnz
        {
            public RALBENOR.Data.Fixtures.FixtureStoreChange jzh;
            public MainWindowViewModel b;
            internal void a() => this.b.bo(jzh);
        }
        /// <summary>
        /// This class and the two after it are id-equality predicates for finding a logical group
        /// by its Id.
        /// </summary>
        private sealed class foa
        {
            public System.Guid jzi;
            internal bool a(RALBENOR.ViewModels.Show.IFixturesLogicalGroupViewModel group) => group.Id == jzi;

        }
        private sealed class fob
        {
            public System.Guid jzj;
            internal bool a(RALBENOR.ViewModels.Show.IFixturesLogicalGroupViewModel group) => group.Id == jzj;

        }
        private sealed class foc
        {
            public System.Guid jzk;
            internal bool a(RALBENOR.ViewModels.Show.IFixturesLogicalGroupViewModel group) => group.Id == jzk;

        }
        /// <summary>
        /// Defers the owner's ed call for one captured logical group.
        /// </summary>
        private sealed class fod
        {
            public RALBENOR.ViewModels.Show.IFixturesLogicalGroupViewModel jzl;
            public MainWindowViewModel b;
            internal void a() => this.b.ed(jzl);
        }
        /// <summary>
        /// Keeps program and bank change subscriptions in step with the banks collection; the
        /// SerialDisposable holds the current set so a rebuild drops the old one.
        /// </summary>
        private sealed class foe
        {
            public RALBENOR.Avalonia.ViewModels.Show.IBanksProgramsViewModel jzm;
            public MainWindowViewModel jzn;
            public System.Reactive.Disposables.SerialDisposable c;
            /// <summary>
            /// Any add, remove or move of a bank rebuilds every subscription, so new banks get a
            /// program watcher and removed ones lose theirs, and then reloads automation routes.
            /// </summary>
            internal void b(DynamicData.IChangeSet<RALBENOR.ViewModels.Show.IBankViewModel> changes)
            {
                this.a();
                CommandExecutor.ExecuteCommand(jzn.ReloadAutomationRoutesCommand);
            }
            /// <summary>
            /// Gathers all subscriptions into one CompositeDisposable so they are disposed together
            /// when replaced.
            /// </summary>
            internal void a()
            {
                var disposables = new CompositeDisposable();
                var banks = jzm.Banks;
                foreach (var bank in banks)
                {
                    // ToObservableChangeSet first emits the existing items as one change set;
                    // Skip(1) drops it so only later program edits reach OnShowProgramsChanged.
                    bank.Programs
                     .ToObservableChangeSet()
                     .Skip(1)
                     .Subscribe(jzn.OnShowProgramsChanged)
                     .AddToCompositeDisposable(disposables);
                }

                // The bank subscription also skips its initial snapshot, so the first call to this
                // method doesn't at once trigger a rebuild.
                banks.ToObservableChangeSet()
                    .Skip(1)
                    .Subscribe(this.b)
                    .AddToCompositeDisposable(disposables);

                // Assigning disposes the previous composite, including the subscription whose
                // callback may be running this rebuild.
                c.Disposable = disposables;
            }
        }
        /// <summary>
        /// Matches a fader by Id, or a logical group by LearnTargetId, against the automation
        /// entry's TargetId; the next class applies the same two tests.
        /// </summary>
        private sealed class fof
        {
            public RALBENOR.Data.Services.IAutomationEntry jzo;
            internal bool a(RALBENOR.ViewModels.Show.IFaderViewModel fader) => fader.Id == jzo.TargetId;

            internal bool b(RALBENOR.ViewModels.Show.IFixturesLogicalGroupViewModel group) => group.LearnTargetId == jzo.TargetId;

        }
        private sealed class fog
        {
            public RALBENOR.Data.Services.IAutomationEntry jzp;
            internal bool a(RALBENOR.ViewModels.Show.IFaderViewModel fader) => fader.Id == jzp.TargetId;

            internal bool b(RALBENOR.ViewModels.Show.IFixturesLogicalGroupViewModel group) => group.LearnTargetId == jzp.TargetId;

        }
        /// <summary>
        /// Shared state for one preferences load: the owner, the preferences being applied and a
        /// presenter factory that is created on first use and then reused.
        /// </summary>
        private sealed class PreferencesScope
        {
            public MainWindowViewModel Owner;
            public RALBENOR.Data.Preferences LoadedPreferences;
            public System.Func<RALBENOR.Data.Models.FavouriteEntry, RALBENOR.ViewModels.Show.FixturePresenter> PresenterFactory;
            /// <summary>
            /// Builds a favourite presenter from a stored entry with a fresh Guid and both universe
            /// and start channel set to zero, so it isn't tied to a patched address.
            /// </summary>
            internal RALBENOR.ViewModels.Show.FixturePresenter CreatePresenter(RALBENOR.Data.Models.FavouriteEntry entry)
            {
                // Channel names are mapped one by one and frozen into an immutable array; the
                // mapping delegate is created once and cached.
                var channels = System.Collections.Immutable.ImmutableArray.ToImmutableArray(
                    System.Linq.Enumerable.Select(entry.ChannelNames, fnk.jye ?? (fnk.jye = fnk.jwl.@as)));
                // ChannelCount falls back to the number of channel names when the stored count is
                // zero: count 0 with 12 names gives 12, while a stored 16 stays 16 whatever the
                // names.
                return new FixturePresenter(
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
                                    Channels = channels,
                                    Source = entry.Source,
                                },
                                null,
                                this.Owner.jr,
                                null,
                                null,
                                this.Owner.Localization,
                                null,
                                null,
                                null);
            }
        }
        /// <summary>
        /// Runs on the UI thread to replace the favourites collection and persist settings; the
        /// loaded list must not be null, which the loader ensures.
        /// </summary>
        private sealed class FavouritesLoadScope
        {
            public System.Collections.Generic.List<RALBENOR.Data.Models.FavouriteEntry> Favourites;
            public MainWindowViewModel.PreferencesScope Scope;
            internal void Apply()
            {
                var source = Favourites;
                // Binds CreatePresenter once per preferences scope and keeps the delegate for
                // reuse.
                var generator = this.Scope.PresenterFactory ?? (this.Scope.PresenterFactory = this.Scope.CreatePresenter);

                // A new collection replaces the old one rather than being edited in place, and
                // groups are rebuilt right after so they reflect the new presenters.
                var favourites = this.Scope.Owner.FixturesViewModel.Favourites = new ObservableCollection<FixturePresenter>(source.Select(generator));
                this.Scope.Owner.FixturesViewModel.RebuildFavouriteGroups();

                // Reads the property back before wiring clicks, so handlers go onto whatever
                // collection the view model now holds; a null result skips the wiring.
                var favouritesCollection = this.Scope.Owner.FixturesViewModel.Favourites;
                if (favouritesCollection != null)
                {
                    foreach (var p in favouritesCollection)
                    {
                        p.OnClick += this.Scope.Owner.FixturesViewModel.OnFavouriteClick;
                    }
                }

                var port = 57110;
                int.TryParse(this.Scope.LoadedPreferences.RecieveOscPort, out port);
                // Settings are saved after the favourites are rebuilt, as the last step of the
                // load.
                this.Scope.Owner.AppSettings.Save();
            }
        }
        /// <summary>
        /// Opens the preferences dialog on the given page index and wires its OK and Cancel
        /// handlers, creating each handler delegate once and reusing it.
        /// </summary>
        private sealed class foj
        {
            public MainWindowViewModel jzs;
            public int jzt;
            public RALBENOR.Dialogs.PreferencesDialog.OkPressedHandler jzu;
            public RALBENOR.Dialogs.PreferencesDialog.CancelPressedHandler d;
            internal global::Avalonia.Controls.Window a()
            {
                PreferencesDialog window = new PreferencesDialog(jzs.PreferencesViewModel, jzt);
                window.OkPressed += jzu ?? (jzu = this.b);
                window.CancelPressed += this.d ?? (this.d = this.c);
                return window;
            }
            /// <summary>
            /// On OK the current MIDI configuration is copied into the accepted preferences first,
            /// then output configs are saved, then the preferences are applied.
            /// </summary>
            internal void b(RALBENOR.Data.Preferences accepted)
            {
                accepted.MidiConfig = jzs.MidiService.MidiConfig;
                CommandExecutor.ExecuteCommand(jzs.SaveOutputConfigsCommand);
                CommandExecutor.ExecuteCommand(jzs.ApplyPreferencesCommand, accepted);
            }
            /// <summary>
            /// On Cancel the dialog's copy is ignored and the preferences are read again from the
            /// preferences file and applied.
            /// </summary>
            internal void c(RALBENOR.Data.Preferences discarded)
            {
                var preferences = SettingsFileService.Load<Preferences>(AppConstraints.PreferencesPath);
                CommandExecutor.ExecuteCommand(jzs.ApplyPreferencesCommand, preferences);
            }
        }
        /// <summary>
        /// Sets IsLocked on one fader, or through b on every display fader of a presenter; a and c
        /// do the same work.
        /// </summary>
        private sealed class fok
        {
            public bool jzv;
            public System.Action<RALBENOR.ViewModels.Show.IFaderViewModel> jzw;
            internal void a(RALBENOR.ViewModels.Show.IFaderViewModel fader)
            {
                fader.IsLocked = jzv;
            }
            internal void b(RALBENOR.ViewModels.Show.FixturePresenter presenter) => presenter.DisplayFaders.ForEach(jzw ?? (jzw = this.c));
            internal void c(RALBENOR.ViewModels.Show.IFaderViewModel fader)
            {
                fader.IsLocked = jzv;
            }
        }
        /// <summary>
        /// Same shape as the lock helper, setting Inverted to the captured value on single faders
        /// or all of a presenter's display faders.
        /// </summary>
        private sealed class fol
        {
            public bool jzx;
            public System.Action<RALBENOR.ViewModels.Show.IFaderViewModel> jzy;
            internal void a(RALBENOR.ViewModels.Show.IFaderViewModel fader)
            {
                fader.Inverted = jzx;
            }
            internal void b(RALBENOR.ViewModels.Show.FixturePresenter presenter) => presenter.DisplayFaders.ForEach(jzy ?? (jzy = this.c));
            internal void c(RALBENOR.ViewModels.Show.IFaderViewModel fader)
            {
                fader.Inverted = jzx;
            }
        }
        /// <summary>
        /// Deletes the captured groups and then logs one GroupDeleted event for the whole batch.
        /// </summary>
        private sealed class fom
        {
            public MainWindowViewModel jzz;
            public System.Collections.Generic.IReadOnlyList<RALBENOR.ViewModels.Show.IFixturesLogicalGroupViewModel> b;
            internal void a()
            {
                jzz.GroupDelete(this.b);
                jzz.eu(AnalyticsEvents.GroupDeleted, "groups", null, null);
            }
        }
        /// <summary>
        /// Keeps a fixture id only if its presenter is found and its record sits in the described
        /// universe; unknown ids give false.
        /// </summary>
        private sealed class fon
        {
            public RALBENOR.Models.Universe.FixturesUniverseDescription b;
            public MainWindowViewModel kaa;
            internal bool a(System.Guid id) => kaa.jwf.Presenters.TryGetValue(id, out var presenter) && presenter.Record.Universe == this.b.UniverseNumber;

        }
        /// <summary>
        /// Id-equality predicate for finding one fader.
        /// </summary>
        private sealed class foo
        {
            public System.Guid kab;
            internal bool a(RALBENOR.ViewModels.Show.IFaderViewModel fader) => fader.Id == kab;

        }
        /// <summary>
        /// Shared holder of the banks view model and a bank, read by the bank and program selection
        /// actions below.
        /// </summary>
        private sealed class fop
        {
            public RALBENOR.Avalonia.ViewModels.Show.IBanksProgramsViewModel a;
            public RALBENOR.ViewModels.Show.IBankViewModel b;
        }
        /// <summary>
        /// Selects the captured bank and, if it has no selected program, selects its first program;
        /// this needs a bank with at least one program, as First throws on an empty list.
        /// </summary>
        private sealed class foq
        {
            public RALBENOR.ViewModels.Show.IBankViewModel kac;
            public MainWindowViewModel.fop b;
            internal void a()
            {
                this.b.a.SelectedBank = kac;
                {
                    var selectedBank = kac;
                    if (selectedBank.SelectedProgram == null)
                    {
                        selectedBank.SelectedProgram = kac.Programs.First();
                    }
                }
            }
        }
        /// <summary>
        /// Selects the captured program on the bank held in the shared holder.
        /// </summary>
        private sealed class fos
        {
            public RALBENOR.ViewModels.Show.IProgramViewModel kad;
            public MainWindowViewModel.fop b;
            internal void a()
            {
                this.b.b.SelectedProgram = kad;
            }
        }
        /// <summary>
        /// Finds a program state bound to a MIDI program change whose event id equals the incoming
        /// change's value.
        /// </summary>
        private sealed class fot
        {
            public RALBENOR.Data.ProgramChange kae;
            internal bool a(RALBENOR.Data.Models.State.ProgramState state) => state.MidiEventType == MidiEventType.ProgramChange && state.MidiEventId == kae.Value;

        }
        private sealed class fou
        {
            public System.Guid kaf;
            internal bool a(RALBENOR.ViewModels.Show.IProgramViewModel program) => program.Id == kaf;

        }
        /// <summary>
        /// Set lookup, so filtering many faders against many ids costs one hash test per fader.
        /// </summary>
        private sealed class fov
        {
            public System.Collections.Generic.HashSet<System.Guid> kag;
            internal bool a(RALBENOR.ViewModels.Show.IFaderViewModel fader) => kag.Contains(fader.Id);

        }
        /// <summary>
        /// Replays a selection of the captured program on the captured bank.
        /// </summary>
        private sealed class fow
        {
            public RALBENOR.ViewModels.Show.IBankViewModel kah;
            public RALBENOR.ViewModels.Show.IProgramViewModel b;
            internal void a()
            {
                kah.SelectedProgram = this.b;
            }
        }
        /// <summary>
        /// Scales a 7-bit MIDI level to a percentage before passing it on with the target id: 0
        /// gives 0, 64 gives about 50.39 and 127 gives 100.
        /// </summary>
        private sealed class fox
        {
            public MainWindowViewModel kai;
            public System.Guid b;
            internal void a(byte level)
            {
                var value = level / 127d * 100d;
                kai.eo(this.b, value);
            }
        }
        /// <summary>
        /// Replays navigation to the captured tab with its captured string argument.
        /// </summary>
        private sealed class foy
        {
            public MainWindowViewModel kaj;
            public RALBENOR.Data.TabsType b;
            public string c;
            internal void a()
            {
                kaj.NavigateToTab(this.b, this.c);
            }
        }
        /// <summary>
        /// Finds the view mode option whose initial value equals the wanted mode.
        /// </summary>
        private sealed class foz
        {
            public RALBENOR.Models.Enums.FixturesViewMode kak;
            internal bool a(RALBENOR.Models.FixturesViewModeViewModel mode) => mode.Value.InitialValue == kak;

        }
        /// <summary>
        /// State machine that adds the selected oscillator to the library and then switches to tab
        /// index 1; state 0 means waiting on the add, -1 running and -2 finished.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct fpa : IAsyncStateMachine
        {
            public int a;
            public AsyncTaskMethodBuilder b;
            public MainWindowViewModel c;
            public System.Threading.CancellationToken d;
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter e;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.a;
                MainWindowViewModel mainWindowViewModel = this.c;
                try
                {
                    RALBENOR.ViewModels.Show.IOscillatorViewModel oscillator;
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = default;
                    bool added = true;
                    if (num != 0)
                    {
                        // With no manager or no selected oscillator the task completes at once and
                        // the tab is left unchanged.
                        oscillator = mainWindowViewModel.OscillationManager?.Selected;
                        if (oscillator == null)
                        {
                            added = false;
                        }
                        else
                        {
                            awaiter = mainWindowViewModel.OscillationLibrary
                                .AddAsync(oscillator, this.d)
                                .ConfigureAwait(continueOnCapturedContext: false)
                                .GetAwaiter();
                            // If the add is still running, the awaiter is stored and the machine
                            // returns; MoveNext re-enters with state 0 when it finishes.
                            if (!awaiter.IsCompleted)
                            {
                                num = 0;
                                this.a = 0;
                                this.e = awaiter;
                                // The continuation does not return to the captured context, so the
                                // code after the add may run on a pool thread.
                                this.b.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                    }
                    else
                    {
                        awaiter = this.e;
                        this.e = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = -1;
                        this.a = -1;
                    }
                    if (added)
                    {
                        // GetResult rethrows any add failure, which the catch block puts on the
                        // task, so the tab switch happens only after a successful add.
                        awaiter.GetResult();
                        mainWindowViewModel.SelectedOscillationTabIndex = 1;
                    }
                }
                catch (Exception exception)
                {
                    this.a = -2;
                    this.b.SetException(exception);
                    return;
                }
                this.a = -2;
                this.b.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.b.SetStateMachine(stateMachine);
            }
        }
        /// <summary>
        /// State machine that loads preferences: migrates audio config and legacy favourites, then
        /// rebuilds favourites on the UI thread.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct fpb : IAsyncStateMachine
        {
            public int a;
            public AsyncTaskMethodBuilder b;
            public MainWindowViewModel c;
            public RALBENOR.Data.Preferences d;
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter e;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.a;
                MainWindowViewModel mainWindowViewModel = this.c;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = default;
                    bool scheduled = true;
                    if (num != 0)
                    {
                        var preferencesScope = new MainWindowViewModel.PreferencesScope();
                        preferencesScope.Owner = this.c;
                        preferencesScope.LoadedPreferences = this.d;
                        // Null preferences throw here and the exception faults the returned task.
                        Guard.IsNotNull(preferencesScope.LoadedPreferences, "preferences");
                        preferencesScope.LoadedPreferences.AudioConfig?.MigrateIfNeeded();
                        // Legacy favourites are tried only when the list is null or empty, and a
                        // successful migration is saved at once so it isn't repeated.
                        if (preferencesScope.LoadedPreferences.Favourites == null ||
                            preferencesScope.LoadedPreferences.Favourites.Count == 0)
                        {
                            var legacyFavourites = FavouriteEntry.MigrateFromLegacyJson(AppConstraints.PreferencesPath);
                            if (legacyFavourites != null)
                            {
                                preferencesScope.LoadedPreferences.Favourites = legacyFavourites;
                                SettingsFileService.Save(preferencesScope.LoadedPreferences, AppConstraints.PreferencesPath);
                            }
                        }
                        // When jwc is null the favourites step is skipped and the task completes
                        // after migration.
                        if (mainWindowViewModel.jwc is null)
                        {
                            scheduled = false;
                        }
                        else
                        {
                            var favouritesScope = new MainWindowViewModel.FavouritesLoadScope();
                            favouritesScope.Scope = preferencesScope;
                            // A null favourites list is replaced by an empty one, so Apply still
                            // clears the collection.
                            favouritesScope.Favourites = favouritesScope.Scope.LoadedPreferences.Favourites ?? [];
                            // Apply runs on the UI thread without a cancellation token, since it
                            // replaces a bound collection and attaches click handlers.
                            awaiter = mainWindowViewModel.TimingProvider
                                .ExecuteInUIThreadAsync(favouritesScope.Apply, CancellationToken.None)
                                .ConfigureAwait(continueOnCapturedContext: false)
                                .GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                num = 0;
                                this.a = 0;
                                this.e = awaiter;
                                this.b.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                    }
                    else
                    {
                        awaiter = this.e;
                        this.e = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = -1;
                        this.a = -1;
                    }
                    // Only a scheduled favourites load has an awaiter to finish; GetResult
                    // rethrows any failure from Apply.
                    if (scheduled)
                    {
                        awaiter.GetResult();
                    }
                }
                catch (Exception exception)
                {
                    this.a = -2;
                    this.b.SetException(exception);
                    return;
                }
                this.a = -2;
                this.b.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.b.SetStateMachine(stateMachine);
            }
        }
        [StructLayout(LayoutKind.Auto)]
        private partial struct fpc : IAsyncStateMachine
        {
            public int a;
            public AsyncTaskMethodBuilder b;
            public RALBENOR.Data.ProgramChange c;
            public MainWindowViewModel d;
            private MainWindowViewModel.fop e;
            private TaskAwaiter f;
        }
    }
}
