/*
 * Chooses which screen to host for one DIN Pixie and rebuilds it as the registry, the unit and the
 * firmware update state change. Registry events run Refresh, which resolves the unit and drops a
 * stale V1 or V2 screen. Unit events and matching update events run UpdateView, which asks
 * ChooseMode for a mode and swaps Current using the three factories. The event handlers run on the
 * main thread and share _mode, _unit, _serial and a pending notice key, which holds a discard
 * message until a screen is shown.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.DependencyInjection;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using ReactiveUI;

namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
///     The hardware view for one DIN Pixie in the configure window: firmware-first identification
///     of the owning unit, then the V1 screen, the V2 screen, or the firmware screen, with a
///     friendly notice for anything that stops the flow.
/// </summary>
public sealed class DinPixieDeviceHostViewModel : RalbenorBaseViewModel
{
    /// <summary>
    /// Notice keys for a V2 screen torn down with unsaved changes: the first when the screen is
    /// replaced, the second when its unit goes away or changes.
    /// </summary>
    public const string DraftDiscardedKey = "DinPixieV2_DraftDiscarded";
    public const string DraftDiscardedDisconnectedKey = "DinPixieV2_DraftDiscardedDisconnected";

    /// <summary>
    /// Values held in _mode; 0 means no screen is hosted.
    /// </summary>
    private const int ModeV1 = 1;
    private const int ModeV2 = 2;
    private const int ModeFirmware = 3;

    private readonly DeviceConfigState _config;
    private readonly IDinPixieUnitRegistry _registry;
    private readonly IDinPixieFirmwareUpdates _updates;
    private readonly Func<object> _createV1;
    private readonly Func<IDinPixieUnit, string, object> _createV2;
    private readonly Func<string, object> _createFirmware;
    /// <summary>
    /// Assigning a new Disposable disposes the previous one, so at most one unit's Changed event is
    /// watched.
    /// </summary>
    private readonly SerialDisposable _unitSubscription = new();
    private IDinPixieUnit? _unit;
    /// <summary>
    /// Once resolved, this is never cleared, so the view keeps following the same serial even if
    /// its address changes.
    /// </summary>
    private string? _serial;
    private int _mode;
    /// <summary>
    /// Key of a notice not yet shown; it is cleared only when a screen is created, so a discard
    /// survives a failed or postponed switch.
    /// </summary>
    private string? _pendingNotice;
    private bool _disposed;
    private object? _current;
    private string? _notice;

    public DinPixieDeviceHostViewModel(
        ViewModelServices services,
        DeviceConfigState config,
        IDinPixieUnitRegistry registry,
        IDinPixieFirmwareUpdates updates,
        Func<object> createV1,
        Func<IDinPixieUnit, string, object> createV2,
        Func<string, object> createFirmware
    )
        : base(services)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(createV1);
        ArgumentNullException.ThrowIfNull(createV2);
        ArgumentNullException.ThrowIfNull(createFirmware);
        this._config = config;
        this._registry = registry;
        this._updates = updates;
        this._createV1 = createV1;
        this._createV2 = createV2;
        this._createFirmware = createFirmware;
        this._unitSubscription.DisposeWith(Disposables);
        Observable.FromEventPattern<string?>(h => registry.UnitChanged += h, h => registry.UnitChanged -= h)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => Refresh())
            .DisposeWith(Disposables);
        // _serial is read when each event arrives because it may only be resolved after
        // subscribing.
        Observable.FromEventPattern<string?>(h => updates.Changed += h, h => updates.Changed -= h)
            .Where(p =>
            {
                var serial = this._serial;
                return serial is not null
                       && string.Equals(p.EventArgs, serial, StringComparison.OrdinalIgnoreCase);
            })
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => UpdateView())
            .DisposeWith(Disposables);
        Refresh();
    }

    public DeviceConfigState Config
    {
        get => this._config;
    }

    private void Refresh()
    {
        if (this._disposed)
        {
            return;
        }

        if (this._serial is null)
        {
            // Nonempty turns empty strings into null, so an empty registry or config value counts
            // as unknown.
            this._serial = Nonempty(this._registry.TryGetSerial(Config.Address)) ?? Nonempty(Config.SerialNumber);
        }

        // Look the unit up where the registry now places the serial, falling back to the
        // configured address.
        var unitAddress = this._serial is null ? null : Nonempty(this._registry.TryGetAddress(this._serial));
        unitAddress ??= Config.Address;
        var unit = this._registry.TryGetUnit(unitAddress);
        // Both null with no screen still continues, so the first pass reaches UpdateView and sets
        // the not-connected flags.
        if (ReferenceEquals(unit, this._unit) && (unit is not null || this._mode != 0))
        {
            return;
        }

        this._unitSubscription.Disposable = null;
        // A firmware screen is kept when the unit drops out or changes, so a running update stays
        // visible.
        switch (this._mode)
        {
            case 0:
            case 3:
                break;
            default:
                var previous = Current;
                if (this._mode == ModeV2 && previous is IDinPixieDraftOwner { HasUnsavedChanges: true })
                {
                    // Stored rather than shown, so UpdateView shows it beside whichever screen
                    // comes next.
                    this._pendingNotice = DraftDiscardedDisconnectedKey;
                }

                Current = null;
                (previous as IDisposable)?.Dispose();
                this._mode = 0;
                break;
        }

        this._unit = unit;
        if (unit is not null)
        {
            this._unitSubscription.Disposable = Observable
                .FromEventPattern(h => unit.Changed += h, h => unit.Changed -= h)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => UpdateView());
        }

        this.UpdateView();
    }

    private void UpdateView()
    {
        if (this._disposed)
        {
            return;
        }

        var mode = ChooseMode();
        if (mode == 0)
        {
            // Example: no unit and no screen gives not connected; a unit whose kind is not yet
            // known gives identifying. A firmware screen from a finished update stays in Current.
            IsNotConnected = this._unit is null && Current is null;
            IsIdentifying = this._unit is not null && Current is null;
            ShowsHeading = Current is null || this._mode is ModeFirmware;
            var notice = this._pendingNotice;
            if (notice is not null)
            {
                // Falls back to the key itself when no localized text exists; the key stays
                // pending.
                Notice = this.LocalizationStrings.GetValueOrDefault(notice, notice);
            }

            return;
        }

        IsNotConnected = false;
        IsIdentifying = false;
        if (mode == this._mode)
        {
            ShowsHeading = this._mode is ModeFirmware;

            return;
        }

        var current = Current;
        // A pending notice wins; otherwise leaving V2 with unsaved changes yields the
        // replaced-screen notice.
        var discardedNotice = this._pendingNotice
                              ?? (this._mode == ModeV2
                                  && current is IDinPixieDraftOwner { HasUnsavedChanges: true }
                                  ? DraftDiscardedKey
                                  : null);
        var previousMode = this._mode;
        Current = null;
        (current as IDisposable)?.Dispose();
        // Cleared before the factory runs, so if it throws, _mode differs from the chosen mode and
        // the next UpdateView retries.
        this._mode = 0;
        object next;
        try
        {
            // ChooseMode returns V2 only with a unit and firmware mode only with a serial, so the
            // null-forgiving reads hold.
            next = mode switch
            {
                ModeV1 => this._createV1(),
                ModeV2 => this._createV2(this._unit!, this._serial!),
                _ => this._createFirmware(this._serial!)
            };
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
            Notice = string.Format(
                this.LocalizationStrings.GetValueOrDefault("ErrorFormat", "{0}"),
                ex.Message);
            // The discard notice stays pending and replaces the error text on the next successful
            // switch.
            this._pendingNotice = discardedNotice;
            ShowsHeading = true;
            return;
        }

        if (mode == ModeV2 && previousMode == ModeFirmware)
        {
            (next as IDinPixieFirmwareTabOwner)?.ShowFirmwareTab();
        }

        this._mode = mode;
        ShowsHeading = mode is ModeFirmware;
        this._pendingNotice = null;
        Notice = discardedNotice is null
            ? null
            : this.LocalizationStrings.GetValueOrDefault(discardedNotice, discardedNotice);
        Current = next;
    }

    private int ChooseMode()
    {
        // A running update for this serial wins over the unit's kind, even while the unit is null.
        if (this._serial is not null)
        {
            var update = this._updates.Latest(this._serial);
            if (update is { IsRunning: true })
            {
                return ModeFirmware;
            }
        }

        return this._unit switch
        {
            null => 0,
            { Snapshot.Kind: DinPixieUnitKind.Mqtt } => ModeV2,
            { Snapshot.Kind: DinPixieUnitKind.Dmx } => ModeV1,
            { Snapshot.Kind: DinPixieUnitKind.WaitingForIdentification } when this._serial is not null => ModeFirmware,
            _ => 0
        };
    }

    private static string? Nonempty(string? value)
    {
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public override void Dispose()
    {
        if (this._disposed)
        {
            return;
        }

        // Set first so callbacks already queued on the main thread return early instead of
        // building a screen.
        this._disposed = true;
        base.Dispose();
        var current = Current;
        Current = null;
        (current as IDisposable)?.Dispose();
    }

    #region Reactive Properties

    public object? Current
    {
        get => this._current;
        set => this.RaiseAndSetIfChanged(ref this._current, value);
    }

    public bool IsIdentifying { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    public bool IsNotConnected { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    public bool ShowsHeading { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    public string? Notice { get => this._notice; set => this.RaiseAndSetIfChanged(ref this._notice, value); }

    #endregion
}
