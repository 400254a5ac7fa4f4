using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI;

namespace RALBENOR.ObveZa;

/// <summary>
/// Whether the Easter egg is on, and the light it is outputting.
/// </summary>
public sealed class ObveZaHost : ReactiveObject, IDisposable
{
	private readonly RALBENOR.DependencyInjection.ViewModelServices _services;

	private ObveZaSession? _session;

	public bool IsActive => _session is not null;

	/// <summary>
	/// Whether the 3D view is preferred, kept in the app settings.
	/// </summary>
	public bool Prefers3D
	{
		get => _services.AppSettings.ObveZa3D;
		set
		{
			if (_services.AppSettings.ObveZa3D == value)
				return;
			_services.AppSettings.ObveZa3D = value;
			this.RaisePropertyChanged();
		}
	}

	public ReactiveCommand<Unit, Unit> ToggleCommand { get; }

	/// <summary>
	/// The session's light, or <c>null</c> while the Easter egg is off.
	/// </summary>
	public IObservable<StageLightState?> Light { get; }

	/// <summary>
	/// The light together with whether the strobe currently shows it.
	/// </summary>
	public IObservable<StageShown?> Shown { get; }

	/// <summary>
	/// The model the view draws: the light through <see cref="StageProjection"/>,
	/// with the intensity at zero while the strobe rests.
	/// </summary>
	public IObservable<StageFrame?> Frames { get; }

	public ObveZaHost(RALBENOR.DependencyInjection.ViewModelServices services)
	{
		_services = services;

		ToggleCommand = ReactiveCommand.Create(Toggle);

		// Switch drops the old session's stream when a new session starts, and a null session
		// turns into a single null.
		Light = this.WhenAnyValue(x => x.Session)
					.Select(s => s?.Light.Select(l => (StageLightState?)l) ?? Observable.Return((StageLightState?)null))
					.Switch();

		IScheduler time = services.Schedulers.Time;
		// Each new light state starts a new strobe timer through Switch, which drops the previous
		// timer.
		Shown = Light
				.Select(l => l is { } state ? Shutter(state, time) : Observable.Return((StageShown?)null))
				.Switch();

		Frames = Shown.Select(s => s is { } shown ? Render(shown) : (StageFrame?)null);
	}

	private static StageFrame Render(StageShown shown)
	{
		// Projecting every time keeps hue and geometry the same in both phases; only the intensity
		// changes.
		StageFrame frame = StageProjection.Project(shown.Light);
		if (shown.Lit)
			return frame;

		// Rests the cone but keeps its hue.
		StageFrame blackedOut = frame with { Intensity = 0d };
		return blackedOut;
	}

	/// <remarks>
	/// While strobing, the cone toggles every half period of the strobe frequency,
	/// starting lit; otherwise the light is shown once, lit.
	/// </remarks>
	private static IObservable<StageShown?> Shutter(StageLightState state, IScheduler time)
	{
		StageFrame frame = StageProjection.Project(state);
		// A strobe at zero or a negative rate would give a bad interval, so it is shown steadily
		// lit.
		if (frame.Shutter != ShutterMode.Strobe || frame.StrobeHz <= 0)
			return Observable.Return<StageShown?>(new StageShown(state, true));

		// Each tick is half a period; at 4 Hz that is 125 ms. The lit frame comes first, then tick
		// 0 is dark, tick 1 lit, and so on.
		return Observable
			.Interval(TimeSpan.FromSeconds(0.5 / frame.StrobeHz), time)
			.ObserveOn(RxApp.MainThreadScheduler)
			.Select(tick => (StageShown?)new StageShown(state, tick % 2 != 0))
			.StartWith(new StageShown(state, true));
	}

	public ObveZaSession? Session
	{
		get => _session;
		private set
		{
			// A reference check only, so giving back the same session raises no change.
			if (ReferenceEquals(_session, value))
				return;
			_session = value;
			this.RaisePropertyChanged();
			// IsActive is derived from the session, so its change is raised by hand.
			this.RaisePropertyChanged(nameof(IsActive));
		}
	}

	public void Toggle()
	{
		if (IsActive)
			End();
		else
			Session = new ObveZaSession(_services);
	}

	/// <summary>
	/// Ends the running session, if there is one.
	/// </summary>
	public void End()
	{
		ObveZaSession? session = Session;
		if (session is null)
			return;
		// The session is cleared before it is disposed, so streams switch away before it is torn
		// down.
		Session = null;
		session.Dispose();
	}

	public void Dispose()
	{
		End();
		ToggleCommand.Dispose();
	}
}
