/*
 * Gives the Easter egg its own sandbox. A private store, seeded with one show, bank and program,
 * holds a fader per fixture channel, and a private programmer and colour engine sit beside it. A
 * fader attribute view model is built over that store. Every store change is then read back into
 * an eight-value light state. Dispose tears all of this down once.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Mutations;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Controls.FaderAttributes;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ObveZa;

/// <summary>
/// One open Easter egg: a private store and programmer holding the faders of
/// the single simulated light, apart from the show's own.
/// </summary>
public sealed class ObveZaSession : System.IDisposable
{
	private readonly ConfigurationStore _store;
	private readonly ProgrammerState _programmer;
	private readonly RALBENOR.ViewModels.Controls.FaderAttributes.FaderAttributeViewModel _attributes;
	private readonly System.IObservable<StageLightState> _light;
	private readonly RALBENOR.Services.ColorEngineService _colorEngine;
	private bool _disposed;

	public ObveZaSession(RALBENOR.DependencyInjection.ViewModelServices showServices)
	{
		FixtureRecord fixture = StageFixture.Describe();

		_store = new ConfigurationStore(null);
		// Each channel's fader starts at that channel's metadata default, so the light opens in
		// the home state StageFixture describes.
		ImmutableListWithValueSemantics<FaderState> states =
			fixture.Channels.Select(c => FaderState.Assemble(fixture, c, new FaderProgramData { Value = c.Metadata.DefaultValue })).ToImmutableList().WithValueSemantics();
		ProgramState program = new() { States = states };
		BankState bank = new() { Programs = ImmutableList.Create(program).WithValueSemantics() };
		_store.SetState(new ShowState { Banks = ImmutableList.Create(bank).WithValueSemantics() });

		_programmer = new ProgrammerState();
		_colorEngine = new RALBENOR.Services.ColorEngineService();

		MutationDispatcher dispatcher = new(_store);

		// Copies the show's services but swaps in the session's store, dispatcher, programmer,
		// settings, analytics and colour engine, so the fader view works against this session and
		// not against the services passed in.
		ViewModelServices view = showServices with
		{
			ConfigurationStore = _store,
			Dispatcher = dispatcher,
			ProgrammerState = _programmer,
			AppSettings = new WindowedAppSettings(showServices.AppSettings),
			AnalyticsLazy = new System.Lazy<IAnalyticsService>(() => new NoAnalyticsService()),
			ColorEngineServiceLazy = new System.Lazy<RALBENOR.Services.ColorEngineService>(() => _colorEngine),
		};

		FixturePresenter presenter = new(
			fixture,
			(System.Collections.Generic.IReadOnlyList<FaderState>)_store.Current.ActiveFaders,
			view.RalbenorDataConverter,
			_store,
			_programmer,
			view.Localization,
			dispatcher,
			null,
			null);

		_attributes = new RALBENOR.ViewModels.Controls.FaderAttributes.FaderAttributeViewModel(view);
		_attributes.ChangeFaders([presenter]);

		// The ids are taken from this one fixture instance because Describe makes new Guids on
		// every call, so a second Describe would match no fader.
		System.Guid[] channelIds = [.. fixture.Channels.Select(c => c.Id)];
		// DistinctUntilChanged drops a light equal to the one before it.
		_light = _store.StateChanged.Select(state => Project(state, channelIds)).DistinctUntilChanged();
	}

	/// <summary>
	/// The fader view of the fixture, handed to the Easter egg window.
	/// </summary>
	public RALBENOR.ViewModels.Controls.FaderAttributes.IFaderAttributeViewModel Attributes => _attributes;

	/// <summary>
	/// The eight channel values read back out of the session's store, in channel
	/// order. A channel without a fader reads zero; the others are rounded and
	/// clamped to a byte.
	/// </summary>
	public System.IObservable<StageLightState> Light => _light;

	internal RALBENOR.Services.ColorEngineService ColorEngine => _colorEngine;

	public void Dispose()
	{
		// Repeat calls return here, so nothing is disposed twice.
		if (_disposed)
			return;
		_disposed = true;
		_attributes.Dispose();
		_colorEngine.Dispose();
		_programmer.Dispose();
		_store.Dispose();
	}

	private static StageLightState Project(ShowState state, System.Collections.Generic.IReadOnlyList<System.Guid> channelIds)
	{
		byte[] values = new byte[channelIds.Count];
		ImmutableListWithValueSemantics<FaderState> faders = state.ActiveFaders;
		for (int i = 0; i < channelIds.Count; i++)
		{
			// Matching is by channel id; a missing fader leaves that slot at zero.
			FaderState? fader = faders.FirstOrDefault(f => f.Id == channelIds[i]);
			// Rounds and then clamps, so 127.6 becomes 128, 300 becomes 255 and -3 becomes 0.
			values[i] = fader is null ? (byte)0 : (byte)System.Math.Clamp(System.Math.Round(fader.Value), 0d, 255d);
		}
		// This needs at least eight ids, in the fixture's order from Pan to Shutter; StageFixture
		// supplies exactly eight.
		return new StageLightState(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7]);
	}
}
