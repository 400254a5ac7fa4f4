using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Windows.Input;
using RALBENOR.Data.Fixtures;
using RALBENOR.Output.Network;
using RALBENOR.Output.Transform;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels;

/// <summary>
/// The backing fields the pieces of FixturesViewModel use under their short names.
/// </summary>
public partial class FixturesViewModel
{
    // Browser preview cache (by fixture index) and the light node it was built for.
    // Static: the static cache helpers of the MappingsAndCache piece (GetFixtureFromCache, SetFixtureInCache) use it.
    private static readonly Dictionary<int, FixturePresenter> browserFixturesCache = new();
    private int? cachedLightNodeId;

    // Output-error notice shown (HandleOutputError), and the bank's program-changing subscription.
    private bool outputErrorShown;
    private IDisposable bankProgramChangingSubscription = Disposable.Empty;
    private IDisposable? fpsSubscription;

    // Change signals: patchChanged is raised after patch changes, fixtureFadersRefreshRequested after a fader
    // change outside a program change, duplicateCanExecuteRefreshRequested re-evaluates the duplicate command.
    private readonly Subject<Unit> patchChanged = new();
    private readonly Subject<Unit> fixtureFadersRefreshRequested = new();
    private readonly Subject<bool> duplicateCanExecuteRefreshRequested = new();
    private Subject<Unit>? faderChangeSubject;

    // DMX mapping selection changes and user fader value changes (throttled in SubscribeToPropertyChanged).
    private readonly Subject<Unit> dmxSelectionChanged = new();
    private readonly Subject<IFaderViewModel> faderUserValueChanged = new();

    // Per-fixture and per-fader subscriptions.
    private readonly ConcurrentDictionary<FixturePresenter, CompositeDisposable> fixtureSubscriptions = new();
    private readonly Dictionary<IFaderViewModel, CompositeDisposable> faderSubscriptions = new();

    // Output: the send job and the channel-type map of the patched fixtures.
    private ISendOutputJob? jb;
    private readonly ChannelTypeMap jc = new();

    private FixturePresenter selectedFixtureGroup;
    private FixtureInformationEventArgs? fixtureInformation;
    private TimeSpan faderUserValueThrottle;
    private bool logDeviceInteropEnabled;

    // Selection effects: the presenter cache version last seen on a frame and the presenters selected then.
    private long lastSelectionVersion = -1;
    private readonly Dictionary<Guid, FixturePresenter> lastSelectionSnapshot = new();
    private IDisposable? selectionEffectRegistration;

    // Backing fields of the command properties declared in the other pieces.
    private ICommand hm;
    private ICommand duplicateSelectedFixturesCommand;
    private ICommand copyFixtureCommand;
    private ICommand exportFixtureCommand;
    private ICommand duplicateWithAmountCommand;
    private ICommand setFixtureToFixtureEditorCommand;
    private ICommand createNewFixtureFromSelectedMappingsCommand;
    private ICommand setCanMakeNewFixtureFromSelectedDmxMappingsCommand;
    private ICommand removeAllSliders;
    private ICommand resetAllSlidersCommand;
    private ICommand setFavouriteCommand;
    private ICommand removeFromFavouritesCommand;
    private ICommand deleteFixtureCommand;
    private ICommand actionsFileClassShowIpc;
    private ICommand saveBanksAndFixturesCommand;
    private ICommand deleteFixturesInUniverseCommand;
    private ICommand iy;
    private ICommand fixturesAddedCommand;
    private ICommand setFaderValueCommand;
    private ICommand selectTheSameFadersCommand;
    private ICommand bindToVstFaderCommand;
    private ICommand jk;
    private ICommand jl;
}
