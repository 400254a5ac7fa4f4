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
    private static readonly Dictionary<int, FixturePresenter> fy = new();
    private int? gj;

    // Output-error notice shown (HandleOutputError), and the bank's program-changing subscription.
    private bool gi;
    private IDisposable gq = Disposable.Empty;
    private IDisposable? gk;

    // Change signals: hk is raised after patch changes, fixtureFadersRefreshRequested after a fader
    // change outside a program change, hr re-evaluates the duplicate command.
    private readonly Subject<Unit> hk = new();
    private readonly Subject<Unit> fixtureFadersRefreshRequested = new();
    private readonly Subject<bool> hr = new();
    private Subject<Unit>? je;

    // DMX mapping selection changes and user fader value changes (throttled in SubscribeToPropertyChanged).
    private readonly Subject<Unit> dmxSelectionChanged = new();
    private readonly Subject<IFaderViewModel> faderUserValueChanged = new();

    // Per-fixture and per-fader subscriptions.
    private readonly ConcurrentDictionary<FixturePresenter, CompositeDisposable> ja = new();
    private readonly Dictionary<IFaderViewModel, CompositeDisposable> jf = new();

    // Output: the send job and the channel-type map of the patched fixtures.
    private ISendOutputJob? jb;
    private readonly ChannelTypeMap jc = new();

    private FixturePresenter hu;
    private FixtureInformationEventArgs? ii;
    private TimeSpan jg;
    private bool logDeviceInteropEnabled;

    // Selection effects: the presenter cache version last seen on a frame and the presenters selected then.
    private long lastSelectionVersion = -1;
    private readonly Dictionary<Guid, FixturePresenter> lastSelectionSnapshot = new();
    private IDisposable? selectionEffectRegistration;

    // Backing fields of the command properties declared in the other pieces.
    private ICommand hm;
    private ICommand hn;
    private ICommand ho;
    private ICommand hp;
    private ICommand hq;
    private ICommand hv;
    private ICommand io;
    private ICommand ip;
    private ICommand iq;
    private ICommand ir;
    private ICommand @is;
    private ICommand it;
    private ICommand iu;
    private ICommand iv;
    private ICommand iw;
    private ICommand ix;
    private ICommand iy;
    private ICommand iz;
    private ICommand jh;
    private ICommand ji;
    private ICommand jj;
    private ICommand jk;
    private ICommand jl;
}
