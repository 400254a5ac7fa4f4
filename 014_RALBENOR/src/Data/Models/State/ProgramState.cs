using System;
using System.Collections.Immutable;
using System.Linq;

using CommunityToolkit.Diagnostics;

using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Models.Store;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// A snapshot of a single <see cref="Program"/>'s values, used for diffing,
/// serialization, and the staged preview cycle.
/// </summary>
public sealed record ProgramState
{
	#region Constructors

	/// <summary>Creates an empty <see cref="ProgramState"/> with default values.</summary>
	public ProgramState()
	{
	}

	/// <summary>
	/// Builds a <see cref="ProgramState"/> from the supplied live program.
	/// </summary>
	/// <param name="program">The live program whose values to copy.</param>
	/// <exception cref="System.ArgumentNullException"><paramref name="program"/> is <see langword="null"/>.</exception>
	public ProgramState(Program program)
	{
		Guard.IsNotNull(program);

		FadeIn = program.FadeIn;
		GroupManager = new OscillationManagerState(program.GroupManager);
		Name = program.Name;
		Order = program.Order;

		var programStates = program.States.ToImmutableList();

		// Seed the dimmer dictionary from the persisted store; entries missing there
		// fall back to the virtual dimmer FaderStates below.
		var dimmerHashMap = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<Guid, byte>();
		// Store entries win over virtual faders: only the first value per fixture id is kept, so a
		// later duplicate store entry or a virtual fader for the same fixture is ignored.
		foreach (var dimmerStore in program.VirtualDimmerValues)
			if (!dimmerHashMap.ContainsKey(dimmerStore.FixtureId))
				dimmerHashMap.Add(dimmerStore.FixtureId, dimmerStore.Value);

		// Only user-created FaderStates are kept in States; virtual dimmer
		// FaderStates are folded into VirtualDimmerValues instead.
		var userStates = System.Collections.Immutable.ImmutableList.CreateBuilder<FaderState>();
		foreach (var fader in programStates)
		{
			// A fader counts as a virtual dimmer either by its flag or by a DmxAddress of -1; such
			// faders never reach States or Overrides.
			if (fader.IsVirtual || fader.DmxAddress == -1)
			{
				// Virtual faders without an owner fixture are dropped entirely. Values outside
				// 0..255 are clamped, e.g. 300 becomes 255 and -5 becomes 0, instead of wrapping
				// on the byte cast.
				if (fader.OwnerFixtureId != Guid.Empty && !dimmerHashMap.ContainsKey(fader.OwnerFixtureId))
					dimmerHashMap.Add(fader.OwnerFixtureId,
						(byte)Math.Clamp(fader.Value, 0, byte.MaxValue));
			}
			else
			{
				userStates.Add(fader);
			}
		}

		States = userStates.ToImmutable().WithValueSemantics();

		var faderHashMap = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<Guid, FaderProgramData>();
		// Built from the filtered user faders, so every override key belongs to a fader in States.
		// Faders with an empty id get no override, and for duplicate ids the first fader wins.
		foreach (var fader in userStates)
			if (fader.Id != Guid.Empty && !faderHashMap.ContainsKey(fader.Id))
				faderHashMap.Add(fader.Id, FaderProgramData.FromFaderState(fader));

		Overrides = faderHashMap.ToImmutable();
		VirtualDimmerValues = dimmerHashMap.ToImmutable();
		CanvasStates = program.Canvases
			.Select(c => c.ToState())
			.ToImmutableList()
			.WithValueSemantics();
		ProgramAutomations = program.Automations
			.Select(a => a.ToMapping())
			.ToImmutableList()
			.WithValueSemantics();
		PaletteLinks = PaletteLinkStore.Resolve(program.PaletteLinks);
		MidiEventType = program.MidiEventType;
		MidiEventChannel = program.MidiEventChannel;
		MidiEventId = program.MidiEventId;
	}

	#endregion
	#region Properties

	/// <summary>Unique identifier of this state.</summary>
	public Guid Id { get; init; } = Guid.NewGuid();

	/// <summary>Fade-in time copied from <see cref="Program.FadeIn"/>.</summary>
	public double FadeIn { get; init; }

	/// <summary>Oscillation group settings copied from <see cref="Program.GroupManager"/>.</summary>
	public OscillationManagerState GroupManager { get; init; } = new OscillationManagerState();

	/// <summary>Display name copied from <see cref="Program.Name"/>.</summary>
	public string Name { get; init; } = string.Empty;

	/// <summary>Display order copied from <see cref="Program.Order"/>.</summary>
	public int Order { get; init; }

	/// <summary>The type of MIDI event that triggers this program.</summary>
	public MidiEventType MidiEventType { get; init; }

	/// <summary>The MIDI channel that triggers this program.</summary>
	public byte MidiEventChannel { get; init; }

	/// <summary>The MIDI note id or CC controller number that triggers this program.</summary>
	public byte MidiEventId { get; init; }

	public ImmutableListWithValueSemantics<FaderState> States { get; init; } = new();
	public ImmutableDictionary<Guid, FaderProgramData> Overrides { get; init; }
		= ImmutableDictionary<Guid, FaderProgramData>.Empty;

	/// <summary>Per-fixture virtual dimmer values keyed by fixture id.</summary>
	public ImmutableDictionary<Guid, byte> VirtualDimmerValues { get; init; }
		= ImmutableDictionary<Guid, byte>.Empty;

	#region Palette links — full design

	/// <summary>
	/// Per-program palette link map resolved from <see cref="Program.PaletteLinks"/>.
	/// </summary>
	public ImmutableDictionary<PaletteLinkKey, Guid> PaletteLinks { get; init; }
		= ImmutableDictionary<PaletteLinkKey, Guid>.Empty;

	#endregion

	/// <summary>Canvas state copied from <see cref="Program.Canvases"/>.</summary>
	public ImmutableListWithValueSemantics<CanvasState> CanvasStates
	{
		get;
		// An empty list is replaced by the single default canvas, so CanvasStates is never empty
		// after construction or a with-expression.
		init => field = value.Count > 0 ? value : CreateDefaultCanvasStates();
	} = CreateDefaultCanvasStates();

	/// <summary>
	/// Returns a new list on each call, so no instance shares its default canvas list with another.
	/// </summary>
	private static ImmutableListWithValueSemantics<CanvasState> CreateDefaultCanvasStates()
		=> new CanvasState[]
		{
			new() { Name = "Canvas 1", Order = 0 },
		}.ToImmutableList().WithValueSemantics();

	/// <summary>Program-level modulation routes copied from <see cref="Program.Automations"/>.</summary>
	public ImmutableListWithValueSemantics<AutomationMapping> ProgramAutomations { get; init; } = new();

	/// <summary>Returns this state with <paramref name="mapping"/> replacing any existing program-level route for the same target/source pair.</summary>
	public ProgramState WithProgramAutomation(AutomationMapping mapping)
	{
		ArgumentNullException.ThrowIfNull(mapping);

		// At most one route exists per target and source type pair: any match is removed before
		// the new mapping is appended, so a replaced route moves to the end of the list.
		var mappings = ProgramAutomations
			.Where(x => x.TargetId != mapping.TargetId || x.SourceType != mapping.SourceType)
			.ToImmutableList()
			.WithValueSemantics();

		// The record copy keeps the same Id; only ProgramAutomations changes.
		return this with
		{
			ProgramAutomations = mappings.Add(mapping).WithValueSemantics(),
		};
	}

	/// <summary>Returns this state without the selected program-level modulation route.</summary>
	public ProgramState WithoutProgramAutomation(Guid targetId, AutomationSourceType sourceType)
	{
		var mappings = ProgramAutomations
			.Where(x => x.TargetId != targetId || x.SourceType != sourceType)
			.ToImmutableList()
			.WithValueSemantics();

		// When nothing matched, the same instance is returned, which lets callers detect a no-op
		// by reference.
		return mappings.Count == ProgramAutomations.Count
			? this
			: this with { ProgramAutomations = mappings };
	}

	/// <summary>Returns this state without any program-level modulation routes driving the selected target.</summary>
	public ProgramState WithoutProgramAutomationTarget(Guid targetId)
	{
		// Removes routes of every source type for this target, unlike WithoutProgramAutomation,
		// which removes only one pair.
		var mappings = ProgramAutomations
			.Where(x => x.TargetId != targetId)
			.ToImmutableList()
			.WithValueSemantics();

		return mappings.Count == ProgramAutomations.Count
			? this
			: this with { ProgramAutomations = mappings };
	}
	#endregion
}
