/*
 * Holds a whole lighting show as one immutable record: banks of programs, palettes, show-level
 * automations, rig and visualiser layouts, master level and speed, and feature toggles. Each
 * mutator builds a new ShowState with `with` and re-wrapped value-semantics lists, or returns the
 * same instance when nothing changes, and many callers here test for that with ReferenceEquals.
 * Most edits target the active program, which ActiveBankId and ActiveProgramId select, and write
 * it back through WithUpdatedProgram or WithUpdatedActiveBank; others search every bank for an id.
 * Fixture deletion, restoration and cloning pass each program through the registered
 * fixture-scoped data shapes and then hand palette links to PaletteLinks. LED mappings live either
 * on each canvas or, while UseSharedRigLayout is on, in one rig layout that canvases project from
 * and unproject into.
 */
using System.Collections.Immutable;
using RALBENOR.Data.Models.LedMapping;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.FixtureScoped;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Mutations.Show;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

public sealed record ShowState {
    /// <summary>
    /// The custom converter lets System.Text.Json read and write the value-semantics list. The same
    /// converter is used on Palettes, DisplayRoutings and ShowAutomations.
    /// </summary>
    [JsonConverter(typeof(ImmutableListWithValueSemanticsConverter<BankState>))]
    public ImmutableListWithValueSemantics<BankState> Banks { get; init; } = [];
    [JsonConverter(typeof(ImmutableListWithValueSemanticsConverter<PaletteState>))]
    public ImmutableListWithValueSemantics<PaletteState> Palettes { get; init; } = [];

    /// <summary>
    /// Linear scan that returns the first palette with the id, or null when none matches.
    /// </summary>
    public PaletteState? Palette(Guid id) =>
        Palettes.FirstOrDefault(x => x.Id == id);

    /// Makes the given links' palette families plain in the program, indexing the fixtures first.
    public ShowState WithFamiliesMadePlain(
        Guid programId,
        IReadOnlyCollection<PaletteLinkKey> keys,
        IReadOnlyCollection<FixtureRecord> fixtures) =>
        WithFamiliesMadePlain(programId, keys, PaletteLinks.Fold(fixtures));

    /// Makes the given links' palette families plain in the program.
    public ShowState WithFamiliesMadePlain(
        Guid programId,
        IReadOnlyCollection<PaletteLinkKey> keys,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures) {
        // With no keys the same instance is returned, so no program is walked or rebuilt.
        if (keys.Count == 0) return this;
        // The palette list is read into a local so that the resolve lambda uses this show's
        // palettes while TransformPrograms builds the new state.
        var palettes = Palettes;
        // Only the program whose id matches is rewritten, and every other program passes through
        // as is. Each link made plain is resolved from its family, the record of the link's own
        // fixture and the full index, so the index must hold every linked fixture or the indexer
        // throws KeyNotFoundException.
        return PaletteLinks.TransformPrograms(
            this,
            p => p.Id == programId
                ? PaletteLinks.WithKeysMadePlain(p, keys, fixtures, (link, fixtureId)
                    => PaletteLinks.Resolve(palettes, fixtureId, link.Family, fixtures[link.FixtureId], fixtures))
                : p);
    }

    /// <summary>
    /// The JsonIgnore members are left out of this record's JSON. FromPersistence fills
    /// UseSharedRigLayout, RigLayout and VisualiserLayout from the persisted state, and
    /// LiveAutomation starts as a new layer.
    /// </summary>
    [JsonIgnore]
    public LiveAutomationLayer LiveAutomation { get; init; } = new();
    [JsonIgnore]
    public bool UseSharedRigLayout { get; init; }
    [JsonIgnore]
    public RigLayoutState RigLayout { get; init; } = new();
    [JsonIgnore]
    public VisualiserLayout VisualiserLayout { get; init; } = VisualiserLayout.Empty;
    [JsonConverter(typeof(ImmutableListWithValueSemanticsConverter<DisplayRouting>))]
    public ImmutableListWithValueSemantics<DisplayRouting> DisplayRoutings { get; init; } = [];
    /// <summary>
    /// Guid.Empty means no explicit selection. ActiveBank then falls back to the first bank, and
    /// ActiveProgram falls back to the first program of that bank.
    /// </summary>
    public Guid ActiveBankId { get; init; } = Guid.Empty;
    public Guid ActiveProgramId { get; init; } = Guid.Empty;
    /// <summary>
    /// Position of the active bank in Banks. Example: with banks [A, B] and ActiveBankId B the
    /// result is 1. With an unmatched id it is 0 while banks exist and -1 when there are none. An
    /// empty id returns 0 even when Banks is empty, so callers such as WithUpdatedProgram still
    /// bound-check the result.
    /// </summary>
    public int ActiveBankIndex {
        get {
            if (ActiveBankId == Guid.Empty) return 0;
            for (var i = 0; i < Banks.Count; i++)
                if (Banks[i].Id == ActiveBankId) return i;
            // Show with no bank: the saved id is stale or the bank was removed. Surface it like program -1.
            return Banks.Count > 0 ? 0 : -1;
        }
    }
    /// <summary>
    /// Position of the active program inside ActiveBank, found the same way. The result is 0 when
    /// there is no active bank or the program id is empty. Otherwise it is the index of the match,
    /// 0 for a dangling id in a non-empty bank, and -1 for a dangling id in an empty bank.
    /// </summary>
    public int ActiveProgramIndex {
        get {
            var bank = ActiveBank;
            if (bank == null || ActiveProgramId == Guid.Empty) return 0;
            for (var i = 0; i < bank.Programs.Count; i++)
                if (bank.Programs[i].Id == ActiveProgramId) return i;
            // Dangling program id: the first program when the bank has any, else -1.
            return bank.Programs.Count > 0 ? 0 : -1;
        }
    }
    public bool IsProgramTransitioning { get; init; }
    /// <summary>
    /// MasterLevel is kept within 0 to 1 and MasterSpeed within 20 to 300 by their With methods.
    /// Values set through an initializer or through FromPersistence are not clamped.
    /// </summary>
    public double MasterLevel { get; init; } = 1.0;
    public double MasterSpeed { get; init; } = 120;

    public ShowState WithMasterLevel(double level) {
        // Example: level 1.4 clamps to 1.0. If MasterLevel is already 1.0 the same instance comes
        // back.
        var clamped = Math.Clamp(level, 0.0, 1.0);
        return clamped != MasterLevel ? this with { MasterLevel = clamped } : this;
    }

    public ShowState WithMasterSpeed(double bpm) {
        // Example: 400 clamps to 300 and 10 clamps to 20. An unchanged clamped value returns the
        // same instance.
        var clamped = Math.Clamp(bpm, 20.0, 300.0);
        return clamped != MasterSpeed ? this with { MasterSpeed = clamped } : this;
    }

    /// <summary>
    /// Null when no fade is running. WithProgramFade sets it and ClearProgramFade resets it to
    /// null.
    /// </summary>
    public ProgramFadeState? ProgramFade { get; init; }

    public Guid ShowId { get; init; } = Guid.Empty;
    public string ShowName { get; init; } = string.Empty;

    [JsonConverter(typeof(ImmutableListWithValueSemanticsConverter<AutomationMapping>))]
    public ImmutableListWithValueSemantics<AutomationMapping> ShowAutomations { get; init; } = [];

    /// <summary>
    /// These four toggles default to on. FromPersistence copies them from the persisted
    /// Masters.Automation flags.
    /// </summary>
    public bool IsOscillatorEnabled { get; init; } = true;
    public bool IsAudioEnabled { get; init; } = true;
    public bool IsMidiEnabled { get; init; } = true;
    public bool IsVstEnabled { get; init; } = true;

    /// <summary>
    /// Resolves the active bank. An empty id picks the first bank, a set id picks the bank with
    /// that id, and an id with no match gives null.
    /// </summary>
    public BankState? ActiveBank
    {
        get
        {
            if (ActiveBankId == Guid.Empty)
            {
                if (Banks.Count > 0)
                    return Banks[0];
            }
            // With an empty id this line is reached only when Banks is empty, and FirstOrDefault
            // then yields null.
            return Banks.FirstOrDefault(b => b.Id == ActiveBankId);
        }
    }

    /// <summary>
    /// Resolves the active program inside ActiveBank. The result is null with no bank, the first
    /// program for an empty id, the matching program otherwise, and null for an id no program has.
    /// </summary>
    public ProgramState? ActiveProgram
    {
        get
        {
            var bank = ActiveBank;
            if (bank == null) return null;
            if (ActiveProgramId == Guid.Empty && bank.Programs.Count > 0)
                return bank.Programs[0];
            return bank.Programs.FirstOrDefault(p => p.Id == ActiveProgramId);
        }
    }
    /// <summary>
    /// Both views fall back to empty collections when there is no active program, so readers never
    /// see null.
    /// </summary>
    public ImmutableListWithValueSemantics<FaderState> ActiveFaders => ActiveProgram?.States ?? [];
    /// <summary>
    /// Returns the dimmer values stored on the active program, without palette resolution.
    /// PlayedVirtualDimmerValues gives the resolved levels.
    /// </summary>
    public ImmutableDictionary<Guid, byte> VirtualDimmerValues => ActiveProgram?.VirtualDimmerValues ?? ImmutableDictionary<Guid, byte>.Empty;
    /// <summary>
    /// Computes the levels the active program actually plays. ProgramChannelValues resolves them
    /// from the program, the show's palettes and the fixture records. The result is empty with no
    /// active program.
    /// </summary>
    public ImmutableDictionary<Guid, byte> PlayedVirtualDimmerValues(IReadOnlyDictionary<Guid, FixtureRecord> fixtures) {
        var program = ActiveProgram;
        return program is null ? ImmutableDictionary<Guid, byte>.Empty : new ProgramChannelValues(program, Palettes, fixtures).VirtualDimmerLevels();
    }
    /// <summary>
    /// Returns 255, the byte maximum, when there is no active program. For a fixture in the index,
    /// ProgramChannelValues resolves the level with palettes. For an unknown id,
    /// VirtualDimmer.Effective reads the stored map directly.
    /// </summary>
    public byte EffectiveVirtualDimmer(Guid fixtureId, IReadOnlyDictionary<Guid, FixtureRecord> fixtures) {
        var program = ActiveProgram;
        if (program is null) return 255;
        return fixtures.TryGetValue(fixtureId, out var fixture)
            ? new ProgramChannelValues(program, Palettes, fixtures).VirtualDimmerLevel(fixture)
            : VirtualDimmer.Effective(program.VirtualDimmerValues, fixtureId);
    }
    public OscillationManagerState? ActiveOscillationManager => ActiveProgram?.GroupManager;
    public ImmutableListWithValueSemantics<CanvasState> ActiveCanvases => ActiveProgram?.CanvasStates ?? [];

    /// <summary>
    /// True as soon as any canvas of the active program holds at least one fixture mapping, and
    /// false with no active program. It reads each canvas's own FixtureMappings, not the rig
    /// projection from ResolveCanvasMappings.
    /// </summary>
    public bool HasLedMappingConfigured {
        get {
            foreach (var c in ActiveCanvases)
                if (c.FixtureMappings.Count > 0) return true;
            return false;
        }
    }

    /// <summary>
    /// Replaces the oscillator at a position in the active program's group manager. A missing
    /// program or an out-of-range index returns the show unchanged. The updater's result is not
    /// compared, so an in-range call produces a new ShowState even when the oscillator is equal.
    /// </summary>
    public ShowState WithUpdatedOscillator(int oscillatorIndex, Func<OscillatorState, OscillatorState> updater) {
        ArgumentNullException.ThrowIfNull(updater);
        var program = ActiveProgram;
        if (program is null) return this;
        var manager = program.GroupManager;
        if (oscillatorIndex < 0 || oscillatorIndex >= manager.Oscillators.Count) return this;
        var updated = updater(manager.Oscillators[oscillatorIndex]);
        // SetItem returns a plain immutable list. WithValueSemantics wraps it again so the program
        // keeps element-wise equality. Every rebuild in this record follows the same pattern.
        var oscillators = manager.Oscillators.SetItem(oscillatorIndex, updated).WithValueSemantics();
        var newManager = manager with { Oscillators = oscillators };
        var newProgram = program with { GroupManager = newManager };
        // The rebuilt program is written back into the slot at ActiveBankIndex and
        // ActiveProgramIndex, which is where ActiveProgram was read from.
        return WithUpdatedProgram(newProgram);
    }

    /// <summary>
    /// Appends at the end of the list. Ids are not checked, so adding an oscillator whose id is
    /// already present gives two entries with that id.
    /// </summary>
    public ShowState WithAddedOscillator(OscillatorState oscillator) {
        ArgumentNullException.ThrowIfNull(oscillator);
        var program = ActiveProgram;
        if (program is null) return this;
        var manager = program.GroupManager;
        var oscillators = manager.Oscillators.Add(oscillator).WithValueSemantics();
        var newManager = manager with { Oscillators = oscillators };
        var newProgram = program with { GroupManager = newManager };
        return WithUpdatedProgram(newProgram);
    }

    /// <summary>
    /// Removes by position. An index outside 0 to Count-1 leaves the show unchanged.
    /// </summary>
    public ShowState WithRemovedOscillator(int oscillatorIndex) {
        var program = ActiveProgram;
        if (program is null) return this;
        var manager = program.GroupManager;
        if (oscillatorIndex < 0 || oscillatorIndex >= manager.Oscillators.Count) return this;
        var oscillators = manager.Oscillators.RemoveAt(oscillatorIndex).WithValueSemantics();
        var newManager = manager with { Oscillators = oscillators };
        var newProgram = program with { GroupManager = newManager };
        return WithUpdatedProgram(newProgram);
    }

    /// <summary>
    /// Finds the first oscillator with the id and applies the updater to it. An unknown id returns
    /// the show unchanged.
    /// </summary>
    public ShowState WithUpdatedOscillatorById(Guid oscillatorId, Func<OscillatorState, OscillatorState> updater) {
        ArgumentNullException.ThrowIfNull(updater);
        var program = ActiveProgram;
        if (program is null) return this;
        var manager = program.GroupManager;
        var index = -1;
        for (var i = 0; i < manager.Oscillators.Count; i++)
            if (manager.Oscillators[i].Id == oscillatorId) { index = i; break; }
        if (index < 0) return this;
        var updated = updater(manager.Oscillators[index]);
        // Records compare by value here. An updater that returns an equal copy therefore counts as
        // no change, and the same instance comes back.
        if (Equals(updated, manager.Oscillators[index])) return this;
        var oscillators = manager.Oscillators.SetItem(index, updated).WithValueSemantics();
        var newManager = manager with { Oscillators = oscillators };
        var newProgram = program with { GroupManager = newManager };
        return WithUpdatedProgram(newProgram);
    }

    /// <summary>Re-inserts oscillators at their former indices in the given program, replacing those with the same
    /// ids; an absent program leaves the show unchanged.</summary>
    public ShowState WithRestoredOscillators(
        Guid programId,
        IReadOnlyCollection<Guid> ids,
        IReadOnlyList<(int Index, OscillatorState Oscillator)> previous) {
        // Both collections must be non-null. The program is searched in every bank, not only the
        // active one.
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(previous);
        for (var b = 0; b < Banks.Count; b++) {
            var bank = Banks[b];
            for (var p = 0; p < bank.Programs.Count; p++) {
                var program = bank.Programs[p];
                if (program.Id != programId) continue;
                var oscillators = program.GroupManager.Oscillators;
                // Every current oscillator whose id is being restored is dropped first, so a
                // restored entry replaces it instead of appearing twice.
                var merged = oscillators.Where(o => !ids.Contains(o.Id)).ToList();
                // Insertion runs in ascending index order, so each earlier insert shifts later
                // ones into their recorded places. Example: current [A, C] with previous [(1, B)]
                // gives [A, B, C]. An index past the end is clamped to Count, so (5, X) into two
                // items is appended at position 2.
                foreach (var (index, oscillator) in previous.OrderBy(x => x.Index))
                    merged.Insert(Math.Min(index, merged.Count), oscillator);
                // Element-wise comparison. When the merge reproduces the current list, the same
                // show instance is returned.
                if (merged.SequenceEqual(oscillators)) return this;
                var newManager = program.GroupManager with { Oscillators = merged.ToImmutableList().WithValueSemantics() };
                var newPrograms = bank.Programs.SetItem(p, program with { GroupManager = newManager });
                var newBanks = Banks.SetItem(b, bank with { Programs = newPrograms.WithValueSemantics() }).WithValueSemantics();
                // Returns at the first program whose id matches. Any later program with the same
                // id is left as it is.
                return this with { Banks = newBanks };
            }
        }
        return this;
    }

    public ShowState WithRemovedOscillatorById(Guid oscillatorId) {
        var program = ActiveProgram;
        if (program is null) return this;
        var manager = program.GroupManager;
        var filtered = manager.Oscillators.Where(o => o.Id != oscillatorId).ToImmutableList().WithValueSemantics();
        if (filtered.Count == manager.Oscillators.Count) return this;
        var newManager = manager with { Oscillators = filtered };
        var newProgram = program with { GroupManager = newManager };
        return WithUpdatedProgram(newProgram);
    }

    public ShowState WithUpdatedOscillationManager(OscillationManagerState manager) {
        ArgumentNullException.ThrowIfNull(manager);
        var program = ActiveProgram;
        if (program is null) return this;
        var newProgram = program with { GroupManager = manager };
        return WithUpdatedProgram(newProgram);
    }

    /// <summary>
    /// Sets FadeIn on the first program with the id in any bank. An unknown id returns the show
    /// unchanged.
    /// </summary>
    public ShowState WithUpdatedProgramFadeIn(Guid programId, double fadeIn) {
        for (var b = 0; b < Banks.Count; b++) {
            var bank = Banks[b];
            for (var p = 0; p < bank.Programs.Count; p++) {
                var prog = bank.Programs[p];
                if (prog.Id != programId) continue;
                // Differences under 0.0001 count as equal. Example: setting 1.00005 over 1.0
                // returns the same instance.
                if (Math.Abs(prog.FadeIn - fadeIn) < 0.0001) return this;
                var newProg = prog with { FadeIn = fadeIn };
                var newPrograms = bank.Programs.SetItem(p, newProg).WithValueSemantics();
                var newBank = bank with { Programs = newPrograms };
                var newBanks = Banks.SetItem(b, newBank).WithValueSemantics();
                return this with { Banks = newBanks };
            }
        }
        return this;
    }

    /// <summary>
    /// Renames the first program with the id in any bank. Names compare by ordinal string equality,
    /// and an equal name returns the same instance.
    /// </summary>
    public ShowState WithUpdatedProgramName(Guid programId, string name) {
        for (var b = 0; b < Banks.Count; b++) {
            var bank = Banks[b];
            for (var p = 0; p < bank.Programs.Count; p++) {
                var prog = bank.Programs[p];
                if (prog.Id != programId) continue;
                if (prog.Name == name) return this;
                var newProg = prog with { Name = name };
                var newPrograms = bank.Programs.SetItem(p, newProg).WithValueSemantics();
                var newBank = bank with { Programs = newPrograms };
                var newBanks = Banks.SetItem(b, newBank).WithValueSemantics();
                return this with { Banks = newBanks };
            }
        }
        return this;
    }

    /// <summary>
    /// Addresses the program by position in the active bank. It returns unchanged when there is no
    /// active bank, the index is out of range, or all three MIDI values already match.
    /// </summary>
    public ShowState WithUpdatedProgramMidi(int programIndex, MidiEventType eventType, byte channel, byte id) {
        var bank = ActiveBank;
        if (bank is null) return this;
        var programs = bank.Programs;
        if (programIndex < 0 || programIndex >= programs.Count) return this;
        var program = programs[programIndex];
        if (program.MidiEventType == eventType && program.MidiEventChannel == channel && program.MidiEventId == id) return this;
        var newProgram = program with { MidiEventType = eventType, MidiEventChannel = channel, MidiEventId = id };
        var newPrograms = programs.SetItem(programIndex, newProgram).WithValueSemantics();
        // The new program list comes from ActiveBank. The lambda keeps every other field of the
        // bank found at ActiveBankIndex and swaps only its Programs.
        return WithUpdatedActiveBank(b => b with { Programs = newPrograms });
    }

    /// <summary>
    /// Applies an update to the bank at ActiveBankIndex. It returns unchanged when that index is -1
    /// or past the end. The update's result is not compared with the old bank.
    /// </summary>
    private ShowState WithUpdatedActiveBank(Func<BankState, BankState> update) {
        var bankIndex = ActiveBankIndex;
        if (bankIndex < 0 || bankIndex >= Banks.Count) return this;
        var bank = Banks[bankIndex];
        var newBank = update(bank);
        var newBanks = Banks.SetItem(bankIndex, newBank).WithValueSemantics();
        return this with { Banks = newBanks };
    }

    /// <summary>
    /// Each toggle returns the same instance when the flag already has the requested value.
    /// </summary>
    public ShowState WithOscillatorEnabled(bool enabled) =>
        IsOscillatorEnabled == enabled ? this : this with { IsOscillatorEnabled = enabled };

    public ShowState WithAudioEnabled(bool enabled) =>
        IsAudioEnabled == enabled ? this : this with { IsAudioEnabled = enabled };

    public ShowState WithMidiEnabled(bool enabled) =>
        IsMidiEnabled == enabled ? this : this with { IsMidiEnabled = enabled };

    public ShowState WithVstEnabled(bool enabled) =>
        IsVstEnabled == enabled ? this : this with { IsVstEnabled = enabled };

    /// <summary>
    /// Compares by reference. A different but equal layer still produces a new ShowState.
    /// </summary>
    public ShowState WithLiveAutomation(LiveAutomationLayer layer) =>
        ReferenceEquals(layer, LiveAutomation) ? this : this with { LiveAutomation = layer };

    /// <summary>
    /// Compares by reference, as for the rig layout below. A null layout throws before any
    /// comparison.
    /// </summary>
    public ShowState WithVisualiserLayout(VisualiserLayout layout) {
        ArgumentNullException.ThrowIfNull(layout);
        return ReferenceEquals(layout, VisualiserLayout) ? this : this with { VisualiserLayout = layout };
    }

    public ShowState WithUseSharedRigLayout(bool enabled) =>
        UseSharedRigLayout == enabled ? this : this with { UseSharedRigLayout = enabled };

    public ShowState WithRigLayout(RigLayoutState rig) {
        ArgumentNullException.ThrowIfNull(rig);
        return ReferenceEquals(rig, RigLayout) ? this : this with { RigLayout = rig };
    }

    /// <summary>
    /// Delegates the upsert to RigLayout.WithFixture. When that hands back the same rig instance,
    /// WithRigLayout returns this show unchanged.
    /// </summary>
    public ShowState WithUpsertedRigFixtureMapping(FixtureLedMappingState mapping) =>
        WithRigLayout(RigLayout.WithFixture(mapping));

    /// <summary>The shared datum projected for display on a canvas; the canvas's own record when not sharing.</summary>
    public ImmutableListWithValueSemantics<FixtureLedMappingState> ResolveCanvasMappings(CanvasState canvas) {
        // While sharing, the canvas shows RigLayout.Project(canvas), built from the rig layout.
        // Otherwise it shows its own FixtureMappings.
        ArgumentNullException.ThrowIfNull(canvas);
        return UseSharedRigLayout ? RigLayout.Project(canvas) : canvas.FixtureMappings;
    }

    /// <summary>The canvas's post-edit records; unplaced records the canvas did not hold before are dropped, and
    /// while sharing the records are unprojected onto the rig layout.</summary>
    public ImmutableListWithValueSemantics<FixtureLedMappingState> CanvasOwnedMappings(
        CanvasState canvas,
        ImmutableListWithValueSemantics<FixtureLedMappingState> shown) {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(shown);
        // Ids of the fixture instances the canvas held before the edit. They decide which unplaced
        // records count as new to the canvas.
        var placedBefore = canvas.FixtureMappings.Select(m => m.FixtureInstanceId).ToHashSet();
        // Unplaced records for fixtures the canvas did not hold are dropped. Unplaced records for
        // fixtures it did hold are kept. Example: with {F1} held before, shown [F1 unplaced, F2
        // unplaced, F3 placed] becomes [F1, F3]. A new list is built only when something is
        // dropped, so `shown` passes through by reference otherwise.
        var stayed = shown.Any(m => m.IsUnplaced && !placedBefore.Contains(m.FixtureInstanceId))
            ? shown.Where(m => !m.IsUnplaced || placedBefore.Contains(m.FixtureInstanceId)).ToImmutableList().WithValueSemantics()
            : shown;
        // Records whose points did not change are swapped back to the canvas's pre-edit instances
        // before any unprojection.
        var owned = KeepPreEditRefs(canvas.FixtureMappings, stayed);
        // While sharing, Unproject maps the canvas-side records back onto the rig layout for that
        // canvas. Otherwise the canvas keeps the records itself.
        return UseSharedRigLayout ? RigLayout.Unproject(canvas, owned) : owned;
    }

    /// <summary>Swaps in the pre-edit instance for each record the edit left unchanged.</summary>
    private static ImmutableListWithValueSemantics<FixtureLedMappingState> KeepPreEditRefs(
        ImmutableListWithValueSemantics<FixtureLedMappingState> before,
        ImmutableListWithValueSemantics<FixtureLedMappingState> after) {
        // TryAdd keeps the first record when `before` holds a fixture id twice.
        var priorById = new Dictionary<Guid, FixtureLedMappingState>();
        foreach (var prior in before) priorById.TryAdd(prior.FixtureInstanceId, prior);
        // Each fixture id's position in the pre-edit list, by first appearance, used to restore
        // the original order.
        var order = new Dictionary<Guid, int>();
        foreach (var m in before) order.TryAdd(m.FixtureInstanceId, order.Count);
        // A record counts as unchanged when a pre-edit record has the same fixture id, the same
        // number of points, and the same points after OrderedPoints sorts both sides. Only
        // LedPoints take part in this test.
        var kept = after
            .Select(m => priorById.TryGetValue(m.FixtureInstanceId, out var prior)
                         && prior.LedPoints.Count == m.LedPoints.Count
                         && OrderedPoints(prior).SequenceEqual(OrderedPoints(m))
                ? prior
                : m)
            // Stable: before-stored records keep their order, edit order holds at the end.
            .OrderBy(m => order.TryGetValue(m.FixtureInstanceId, out var position) ? position : int.MaxValue)
            .ToList();
        // When every element is the same reference in the same order, the caller's list instance
        // is returned instead of a new copy.
        return kept.SequenceEqual(after, ReferenceEqualityComparer.Instance)
            ? after
            : kept.ToImmutableList().WithValueSemantics();
    }

    /// <summary>
    /// Gives points one canonical order: channel offset, then horizontal centre, then vertical
    /// centre. The same points in a different stored order therefore compare equal in
    /// KeepPreEditRefs.
    /// </summary>
    internal static IEnumerable<LedPointState> OrderedPoints(FixtureLedMappingState mapping) =>
        mapping.LedPoints
            .OrderBy(p => p.ChannelOffset)
            .ThenBy(p => p.HorizontalRelativeCenter)
            .ThenBy(p => p.VerticalRelativeCenter);

    /// <summary>Turns sharing on, seeding an empty rig layout from the active program's canvases.</summary>
    public ShowState WithSharedRigLayoutEnabled() {
        // Already sharing: the show comes back unchanged and the existing rig layout is kept.
        if (UseSharedRigLayout) return this;
        // A non-empty rig layout is reused as it is. An empty one is seeded from the active
        // program's canvases, or from an empty list when there is no active program.
        var seed = !RigLayout.IsEmpty
            ? RigLayout
            : RigLayoutState.SeedFrom(ActiveProgram?.CanvasStates ?? []);
        return this with { UseSharedRigLayout = true, RigLayout = seed };
    }

    /// <summary>Turns sharing off, giving every canvas the rig layout's projection as its own mappings.</summary>
    public ShowState WithSharedRigLayoutDisabled() {
        if (!UseSharedRigLayout) return this;
        // Every canvas in every program of every bank receives its projection, not only the active
        // program's canvases. All lists are rebuilt, so the result is a new show even when the
        // projections equal the old mappings.
        var banks = Banks
            .Select(bank => bank with {
                Programs = bank.Programs
                    .Select(program => program with {
                        CanvasStates = program.CanvasStates.Select(canvas => canvas with {
                            FixtureMappings = RigLayout.Project(canvas)
                        }).ToImmutableList().WithValueSemantics()
                    })
                    .ToImmutableList()
                    .WithValueSemantics()
            })
            .ToImmutableList()
            .WithValueSemantics();
        // RigLayout itself stays in place, so enabling sharing again later reuses it instead of
        // seeding a new one.
        return this with { UseSharedRigLayout = false, Banks = banks };
    }

    /// <summary>Updates a canvas wherever it lives.</summary>
    public ShowState WithUpdatedCanvasInAnyProgram(Guid canvasId, Func<CanvasState, CanvasState> updater) {
        // Searches every bank and program for the first canvas with the id. An unknown id returns
        // the show unchanged.
        ArgumentNullException.ThrowIfNull(updater);
        for (var b = 0; b < Banks.Count; b++) {
            var bank = Banks[b];
            for (var p = 0; p < bank.Programs.Count; p++) {
                var program = bank.Programs[p];
                for (var c = 0; c < program.CanvasStates.Count; c++) {
                    var existing = program.CanvasStates[c];
                    if (existing.Id != canvasId) continue;
                    var updated = updater(existing);
                    // No change is detected by reference only. An updater must return the very
                    // same canvas to signal no change, and an equal copy still rebuilds the show.
                    if (ReferenceEquals(updated, existing)) return this;
                    var newCanvases = program.CanvasStates.SetItem(c, updated).WithValueSemantics();
                    var newProgram = program with { CanvasStates = newCanvases };
                    var newPrograms = bank.Programs.SetItem(p, newProgram).WithValueSemantics();
                    var newBank = bank with { Programs = newPrograms };
                    var newBanks = Banks.SetItem(b, newBank).WithValueSemantics();
                    return this with { Banks = newBanks };
                }
            }
        }
        return this;
    }

    /// <summary>
    /// For each pixel, an existing point gets IsMapped and IsVisible set to `mapped`. A missing
    /// point is created at centre (0.5, 0.5) on the pixel's channel offset when mapping. When
    /// unmapping, null is returned for a missing point instead of creating one. The canvas's own
    /// mappings are edited whether sharing is on or not.
    /// </summary>
    public ShowState WithCanvasFixturesMapped(Guid canvasId, IReadOnlyList<PixelRef> pixels, bool mapped) {
        ArgumentNullException.ThrowIfNull(pixels);
        return MutatePixels(canvasId, mappings => RALBENOR.Data.Extensions.FixtureStateExtensions.IdempotentlyUpdateLedPointStates(mappings, pixels, (pixel, point) => point is not null
            ? point with { IsMapped = mapped, IsVisible = mapped }
            : !mapped ? null : new LedPointState {
                ChannelOffset = pixel.ChannelOffset,
                HorizontalRelativeCenter = 0.5,
                VerticalRelativeCenter = 0.5,
                IsMapped = true,
                IsVisible = true
            }));
    }

    public ShowState WithCanvasPixelPositions(Guid canvasId, IReadOnlyList<PixelPosition> positions) {
        ArgumentNullException.ThrowIfNull(positions);
        // While sharing, positions are placed through the rig layout instead.
        if (UseSharedRigLayout) return this;
        // Positions are keyed by pixel, so when the list names a pixel twice, the last position
        // wins.
        var targets = new Dictionary<PixelRef, PixelPosition>();
        foreach (var position in positions) targets[position.Pixel] = position;
        // Existing points get only their centre moved. New points take the position and the
        // pixel's channel offset, and IsMapped and IsVisible keep LedPointState's defaults.
        return MutatePixels(canvasId, mappings => RALBENOR.Data.Extensions.FixtureStateExtensions.IdempotentlyUpdateLedPointStates(mappings, targets.Keys, (pixel, point) => {
            var position = targets[pixel];
            return point is not null
                ? point with { HorizontalRelativeCenter = position.X, VerticalRelativeCenter = position.Y }
                : new LedPointState {
                    ChannelOffset = pixel.ChannelOffset,
                    HorizontalRelativeCenter = position.X,
                    VerticalRelativeCenter = position.Y
                };
        }));
    }

    /// <summary>Places datum points the same under every canvas that shows their fixture.</summary>
    public ShowState WithRigPixelPositions(IReadOnlyList<PixelPosition> positions) {
        // Only while sharing does this move the rig layout's points. Otherwise the show is
        // returned unchanged.
        ArgumentNullException.ThrowIfNull(positions);
        return UseSharedRigLayout ? WithRigLayout(RigLayout.WithPixelPositions(positions)) : this;
    }

    public ShowState WithCanvasPixelsLocked(Guid canvasId, IReadOnlyList<PixelRef> pixels, bool locked) {
        ArgumentNullException.ThrowIfNull(pixels);
        // Pixels whose fixture the shared rig holds are left out here, because WithRigPixelsLocked
        // handles them. A mixed list is therefore split across the two methods.
        var refs = pixels.Where(p => !WithinRigOf(p.FixtureId)).ToList();
        return refs.Count == 0 ? this : MutatePixels(canvasId, mappings => RALBENOR.Data.Extensions.FixtureStateExtensions.IdempotentlyUpdateLedPointStates(mappings, refs, (pixel, point) => point is not null
            ? point with { IsLocked = locked }
            // lock only mutates existing points
            : null));
    }

    /// <summary>Locks the rig layout points of the pixels whose fixture the shared rig holds.</summary>
    public ShowState WithRigPixelsLocked(IReadOnlyList<PixelRef> pixels, bool locked) {
        ArgumentNullException.ThrowIfNull(pixels);
        // The complement of the canvas filter: only pixels of fixtures that the shared rig holds,
        // and only while sharing.
        var refs = pixels.Where(p => WithinRigOf(p.FixtureId)).ToList();
        return refs.Count == 0 ? this : WithRigLayout(RigLayout.WithPixelsLocked(refs, locked));
    }

    /// <summary>
    /// Applies entries to the canvas's own mappings in any program. The canvas is rebuilt only when
    /// IdempotentlyUpdateFixtures returns a new list instance.
    /// </summary>
    public ShowState WithCanvasFixtureEntries(Guid canvasId, IReadOnlyList<FixtureMappingEntry> entries) {
        ArgumentNullException.ThrowIfNull(entries);
        return WithUpdatedCanvasInAnyProgram(canvasId, c => {
            var updated = RALBENOR.Data.Extensions.FixtureStateExtensions.IdempotentlyUpdateFixtures(c.FixtureMappings, entries);
            return !ReferenceEquals(updated, c.FixtureMappings) ? c with { FixtureMappings = updated } : c;
        });
    }

    /// <summary>
    /// Writes to the rig layout whether sharing is on or not. WithRigLayout's reference check
    /// returns this show when nothing changed.
    /// </summary>
    public ShowState WithRigFixtureEntries(IReadOnlyList<FixtureMappingEntry> entries) {
        ArgumentNullException.ThrowIfNull(entries);
        return WithRigLayout(RigLayout.WithFixtureEntries(entries));
    }

    /// The canvas's own record for each fixture; empty when no canvas has the id.
    public IReadOnlyList<FixtureMappingEntry> CanvasFixtureEntries(
        Guid canvasId,
        IReadOnlyList<Guid> fixtureIds) {
        // Reads the first canvas with the id across all banks. It yields one entry per requested
        // id, in request order, each holding whatever FindFixtureState finds in that canvas's own
        // mappings. Duplicate ids give duplicate entries.
        ArgumentNullException.ThrowIfNull(fixtureIds);
        foreach (var bank in Banks)
        foreach (var program in bank.Programs)
        foreach (var canvas in program.CanvasStates) {
            if (canvas.Id != canvasId) continue;
            return fixtureIds.Select(id => new FixtureMappingEntry(
                id, RALBENOR.Data.Extensions.FixtureStateExtensions.FindFixtureState(canvas.FixtureMappings, id))).ToList();
        }
        return Array.Empty<FixtureMappingEntry>();
    }

    /// The rig layout's record for each fixture.
    public IReadOnlyList<FixtureMappingEntry> RigFixtureEntries(IReadOnlyList<Guid> fixtureIds) {
        // Reads RigLayout.FixtureMappings whether sharing is on or not, with one entry per
        // requested id.
        ArgumentNullException.ThrowIfNull(fixtureIds);
        return fixtureIds.Select(id => new FixtureMappingEntry(id, RALBENOR.Data.Extensions.FixtureStateExtensions.FindFixtureState(RigLayout.FixtureMappings, id))).ToList();
    }

    /// The asked pixels whose points a canvas edit leaves in place.
    public IReadOnlyList<PixelRef> LockedPixels(
        Guid canvasId,
        IReadOnlyList<PixelRef> pixels) {
        ArgumentNullException.ThrowIfNull(pixels);
        // The fixture ids are made distinct because CanvasFixtureEntries returns one entry per
        // requested id, and the ToDictionary calls below would throw on a repeated key.
        var fixtureIds = pixels.Select(p => p.FixtureId).Distinct().ToList();
        var before = CanvasFixtureEntries(canvasId, fixtureIds).ToDictionary(e => e.FixtureId, e => e.Mapping);
        var rigBefore = RigFixtureEntries(fixtureIds).ToDictionary(e => e.FixtureId, e => e.Mapping);
        // A pixel counts as locked when its governing record has a locked point at the pixel's
        // channel offset. That record comes from the rig layout when WithinRigOf holds, and from
        // the canvas otherwise. A missing record or point means unlocked, and for an unknown
        // canvas no canvas-governed pixel is locked.
        bool Locked(PixelRef pixel) {
            var record = (WithinRigOf(pixel.FixtureId) ? rigBefore : before).GetValueOrDefault(pixel.FixtureId);
            return record?.LedPoints.Any(p => p.ChannelOffset == pixel.ChannelOffset && p.IsLocked) == true;
        }
        return pixels.Where(Locked).ToList();
    }

    /// Whether edits to this fixture's points go to the shared rig layout.
    private bool WithinRigOf(Guid fixtureId) =>
        UseSharedRigLayout && RigLayout.Contains(fixtureId);

    /// <summary>
    /// Runs a mapping-list edit on the canvas with the id in any program. The canvas is rebuilt
    /// only when the edit returns a different list instance, which the reference check in
    /// WithUpdatedCanvasInAnyProgram then detects.
    /// </summary>
    private ShowState MutatePixels(
        Guid canvasId,
        Func<ImmutableListWithValueSemantics<FixtureLedMappingState>, ImmutableListWithValueSemantics<FixtureLedMappingState>> edit) =>
        WithUpdatedCanvasInAnyProgram(canvasId, canvas => {
            var updated = edit(canvas.FixtureMappings);
            return !ReferenceEquals(updated, canvas.FixtureMappings) ? canvas with { FixtureMappings = updated } : canvas;
        });

    /// <summary>
    /// Looks up the fader in the active program's States.
    /// </summary>
    public FaderState? GetFader(Guid faderId) => FaderIndex.Find(ActiveProgram?.States, faderId);

    /// <summary>
    /// Searches only the active program's canvases, unlike the methods above that search every
    /// program. It returns null when the id is not there.
    /// </summary>
    public CanvasState? GetCanvas(Guid canvasId) {
        var canvases = ActiveCanvases;
        for (var i = 0; i < canvases.Count; i++)
            if (canvases[i].Id == canvasId)
                return canvases[i];
        return null;
    }

    /// <summary>
    /// Puts the given program into the slot at the active indices whatever its id. Callers pass a
    /// modified copy of ActiveProgram so that the slot matches. A -1 or out-of-range index returns
    /// the show unchanged.
    /// </summary>
    private ShowState WithUpdatedProgram(ProgramState programState) {
        var bankIndex = ActiveBankIndex;
        if (bankIndex < 0 || bankIndex >= Banks.Count) return this;
        var bank = Banks[bankIndex];
        var programIndex = ActiveProgramIndex;
        if (programIndex < 0 || programIndex >= bank.Programs.Count) return this;
        var newPrograms = bank.Programs.SetItem(programIndex, programState).WithValueSemantics();
        var newBank = bank with { Programs = newPrograms };
        var newBanks = Banks.SetItem(bankIndex, newBank).WithValueSemantics();
        return this with { Banks = newBanks };
    }

    public ShowState WithProgramFade(ProgramFadeState programFade) {
        ArgumentNullException.ThrowIfNull(programFade);
        // Always builds a new show, even when the same fade is passed again.
        return this with { ProgramFade = programFade };
    }

    /// <summary>
    /// Returns the same instance when no fade is set.
    /// </summary>
    public ShowState ClearProgramFade() => ProgramFade is null ? this : this with { ProgramFade = null };

    public ShowState WithShowAutomation(AutomationMapping mapping) {
        ArgumentNullException.ThrowIfNull(mapping);
        // Removes any mapping with the same target and source type before appending, so at most
        // one mapping exists per pair and a replaced mapping moves to the end of the list.
        var filtered = ShowAutomations
            .Where(a => !(a.TargetId == mapping.TargetId && a.SourceType == mapping.SourceType))
            .ToImmutableList()
            .WithValueSemantics();
        return this with { ShowAutomations = filtered.Add(mapping).WithValueSemantics() };
    }

    public ShowState WithoutShowAutomation(Guid targetId, AutomationSourceType sourceType) {
        var filtered = ShowAutomations
            .Where(a => !(a.TargetId == targetId && a.SourceType == sourceType))
            .ToImmutableList()
            .WithValueSemantics();
        // The filtered count equals the old one only when nothing matched, and the show is then
        // returned unchanged.
        if (filtered.Count == ShowAutomations.Count) return this;
        return this with { ShowAutomations = filtered };
    }

    public ShowState WithoutShowAutomationTarget(Guid targetId) {
        var filtered = ShowAutomations
            .Where(a => a.TargetId != targetId)
            .ToImmutableList()
            .WithValueSemantics();
        // Removes every source type for the target. An unmatched target returns the show
        // unchanged.
        if (filtered.Count == ShowAutomations.Count) return this;
        return this with { ShowAutomations = filtered };
    }

    public ShowState WithProgramAutomation(AutomationMapping mapping) {
        ArgumentNullException.ThrowIfNull(mapping);
        var program = ActiveProgram;
        if (program is null) return this;
        // The add goes through ProgramState.WithProgramAutomation and is not compared before
        // writing back.
        var updated = program.WithProgramAutomation(mapping);
        return WithUpdatedProgram(updated);
    }

    public ShowState WithoutProgramAutomation(Guid targetId, AutomationSourceType sourceType) {
        var program = ActiveProgram;
        if (program is null) return this;
        var updated = program.WithoutProgramAutomation(targetId, sourceType);
        // An unchanged program reference from ProgramState means nothing was removed, and the show
        // is returned as is.
        if (ReferenceEquals(updated, program)) return this;
        return WithUpdatedProgram(updated);
    }

    public ShowState WithoutProgramAutomationTarget(Guid targetId) {
        var program = ActiveProgram;
        if (program is null) return this;
        var updated = program.WithoutProgramAutomationTarget(targetId);
        if (ReferenceEquals(updated, program)) return this;
        return WithUpdatedProgram(updated);
    }

    public ShowState WithAddedFaders(IEnumerable<FaderState> faders) {
        var program = ActiveProgram;
        if (program is null) return this;
        // Enumerates the sequence once. An empty input returns the show unchanged. Ids are not
        // checked against existing faders.
        var toAdd = faders.ToList();
        if (toAdd.Count == 0) return this;
        var updatedStates = program.States.AddRange(toAdd).WithValueSemantics();
        var updated = program with { States = updatedStates };
        return WithUpdatedProgram(updated);
    }

    public ShowState WithRemovedFaders(IEnumerable<Guid> faderIds) {
        var program = ActiveProgram;
        if (program is null) return this;
        // Only an empty id set short-circuits. A non-empty set that matches no fader still yields
        // a new program and show. Overrides are not touched.
        var idSet = faderIds.ToHashSet();
        if (idSet.Count == 0) return this;
        var updatedStates = program.States.Where(f => !idSet.Contains(f.Id)).ToImmutableList().WithValueSemantics();
        var updated = program with { States = updatedStates };
        return WithUpdatedProgram(updated);
    }

    /// Restores from the snapshot what `WithDeletedFixtures` removed for these fixtures, channels and addresses.
    public ShowState WithRestoredFixtureData(
        ShowState snapshot,
        IReadOnlyCollection<Guid> deletedFixtureIds,
        IReadOnlyCollection<Guid> deletedChannelIds,
        IReadOnlyCollection<int> deletedDmxAddresses,
        IReadOnlyDictionary<Guid, FixtureRecord>? fixtures = null) {
        ArgumentNullException.ThrowIfNull(snapshot);
        // With all three inputs null or empty, nothing can be restored and the show is returned as
        // is.
        if ((deletedFixtureIds is null || deletedFixtureIds.Count == 0)
            && (deletedChannelIds is null || deletedChannelIds.Count == 0)
            && (deletedDmxAddresses is null || deletedDmxAddresses.Count == 0))
            return this;
        // Holder ids are the deleted fixture ids and channel ids together, since automations
        // target either kind.
        var (fixtureIds, channelIds, dmxAddresses, holderIds) =
            HeldCopy(deletedFixtureIds, deletedChannelIds, deletedDmxAddresses);
        // The automations the removal dropped for its deleted targets, unless a target has one again.
        var keptIds = new HashSet<Guid>(ShowAutomations.Select(a => a.TargetId));
        // Takes back only the snapshot automations whose target is a deleted holder and which the
        // current show has no automation for. Example: the snapshot has automations on fixture F
        // and channel C, and the show already has one on C, so only F's automation returns.
        var restored = snapshot.ShowAutomations.Where(a => holderIds.Contains(a.TargetId) && !keptIds.Contains(a.TargetId)).ToList();
        var showAutomations = restored.Count == 0
            ? ShowAutomations
            : ShowAutomations.AddRange(restored).WithValueSemantics();
        // Placements and palette memberships of the restored fixtures are taken from the snapshot.
        // The palette list is computed once and used for every program below.
        var visualiserLayout = WithRestoredPlacements(snapshot.VisualiserLayout, fixtureIds);
        var palettes = PaletteListEdits.WithRestoredFixtures(Palettes, snapshot.Palettes, fixtureIds);
        // The change flag starts from these show-level results, and each changed program sets it
        // too.
        var mutated = restored.Count > 0
            || !ReferenceEquals(visualiserLayout, VisualiserLayout)
            || !ReferenceEquals(palettes, Palettes);

        // Where the snapshot's palettes held the fixtures, its links are weighed against the snapshot with them deleted.
        ShowState? relinked = null;
        // A relinked snapshot, meaning the snapshot with the same fixtures deleted, is built only
        // when the snapshot's palettes held the fixtures and some program has palette links. In
        // that case the caller must pass the fixture index or this throws.
        if (!ReferenceEquals(PaletteListEdits.WithoutFixtures(snapshot.Palettes, fixtureIds), snapshot.Palettes)
            && snapshot.HasPaletteLinks) {
            if (fixtures is null)
                throw new InvalidOperationException(
                    "Restoring fixtures that palettes held, in a show with palette links, needs the fixtures; dispatch it through the mutation dispatcher.");
            relinked = snapshot.WithDeletedFixtures(fixtureIds, channelIds, dmxAddresses, fixtures);
        }

        var banks = new List<BankState>(Banks.Count);
        foreach (var bank in Banks) {
            // Banks and programs are matched to the snapshot by id. Those the snapshot lacks are
            // kept unchanged.
            var snapshotBank = snapshot.Banks.FirstOrDefault(b => b.Id == bank.Id);
            if (snapshotBank is null) { banks.Add(bank); continue; }
            var bankChanged = false;
            var programs = new List<ProgramState>(bank.Programs.Count);
            foreach (var prog in bank.Programs) {
                var snapshotProg = snapshotBank.Programs.FirstOrDefault(p => p.Id == prog.Id);
                if (snapshotProg is null) { programs.Add(prog); continue; }
                // Removal keys are resolved against the snapshot program, which still holds the
                // deleted data to restore.
                var removals = FixtureRemovalKeys.Resolve(snapshotProg, fixtureIds, channelIds, dmxAddresses, holderIds);
                // Every data shape registered, so a future shape needs no line here.
                var restoredProgram = FixtureScopedProgramData.Registry.Aggregate(
                    prog,
                    (acc, shape) => shape.Restore(acc, snapshotProg, removals));
                // Palette references are then cleaned against the restored palette list.
                restoredProgram = PaletteLinks.WithCleanedPalettes(restoredProgram, palettes);
                if (relinked is not null)
                    restoredProgram = ResolveProgramRestoration(restoredProgram, snapshotProg, relinked, fixtureIds, palettes, fixtures!);
                // Only a new program reference marks the bank and the whole show as changed.
                if (!ReferenceEquals(restoredProgram, prog)) {
                    bankChanged = true;
                    mutated = true;
                }
                programs.Add(restoredProgram);
            }
            banks.Add(bankChanged
                ? bank with { Programs = programs.ToImmutableList().WithValueSemantics() }
                : bank);
        }
        // Nothing restored anywhere: the same instance is returned.
        if (!mutated) return this;
        return this with {
            Banks = banks.ToImmutableList().WithValueSemantics(),
            ShowAutomations = showAutomations,
            VisualiserLayout = visualiserLayout,
            Palettes = palettes
        };
    }

    /// <summary>Takes back the snapshot's links of surviving fixtures that the restored program holds against the
    /// relinked snapshot while the snapshot itself does not.</summary>
    private static ProgramState ResolveProgramRestoration(
        ProgramState restored,
        ProgramState snapshot,
        ShowState relinked,
        HashSet<Guid> restoredFixtures,
        IReadOnlyList<PaletteState> palettes,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures) {
        // A snapshot program without palette links has nothing to take back.
        if (snapshot.PaletteLinks.IsEmpty) return restored;
        // The same program as the relinked snapshot holds it. When it is absent, the restored
        // program is kept as is.
        var after = relinked.Banks.SelectMany(b => b.Programs).FirstOrDefault(p => p.Id == restored.Id);
        if (after is null) return restored;
        var gone = new List<PaletteLinkKey>();
        // A link is taken back when its fixture survived the deletion, its fixture record is
        // known, its family still exists in the restored palettes, the deletion changed it (the
        // snapshot and relinked snapshot differ), and the restored program still holds the changed
        // form. WithApplied then copies those keys from the snapshot.
        foreach (var (key, familyId) in snapshot.PaletteLinks) {
            if (!restoredFixtures.Contains(key.FixtureId)
                && fixtures.TryGetValue(key.FixtureId, out var fixture)
                && palettes.Any(p => p.Id == familyId)
                && !PaletteLinks.IsEquallyLinked(snapshot, after, key, fixture)
                && PaletteLinks.IsEquallyLinked(restored, after, key, fixture)) gone.Add(key);
        }
        return gone.Count == 0 ? restored : PaletteLinks.WithApplied(restored, snapshot, gone, palettes, fixtures);
    }

    /// Puts the snapshot's placements of restored fixtures back at their former index, unless the fixture is
    /// placed again.
    private VisualiserLayout WithRestoredPlacements(
        VisualiserLayout snapshot,
        HashSet<Guid> restoredFixtures) {
        // Snapshot placements are visited in index order. Each restored fixture that is not placed
        // now is inserted at its former index, clamped to the end. Example: current [A, C] and
        // snapshot [A, B, C] restoring B inserts it at 1, which gives [A, B, C].
        var placements = VisualiserLayout.Placements;
        for (var i = 0; i < snapshot.Placements.Length; i++) {
            var placement = snapshot.Placements[i];
            if (!restoredFixtures.Contains(placement.FixtureId) || VisualiserLayout.PlacementOf(placement.FixtureId) is not null) continue;
            placements = placements.Insert(Math.Min(i, placements.Length), placement);
        }
        // Unchanged placements return the same layout instance, which the caller's reference check
        // reads as no change.
        return placements == VisualiserLayout.Placements
            ? VisualiserLayout
            : VisualiserLayout with { Placements = placements };
    }

    /// Whether removing these fixtures, channels and addresses would change this show; automations, the visualiser's
    /// placements and the palettes count too.
    public bool HoldsAnyOf(
        IReadOnlyCollection<Guid> fixtureIds,
        IReadOnlyCollection<Guid> channelIds,
        IReadOnlyCollection<int> dmxAddresses) {
        // Returns false at once when all three sets are empty.
        var (fixtures, channels, addresses, holders) = HeldCopy(fixtureIds, channelIds, dmxAddresses);
        if (fixtures.Count == 0 && channels.Count == 0 && addresses.Count == 0) return false;
        // The checks run in the order the deletion touches things: show automations on any holder,
        // visualiser placements, palette membership, then program data. The first hit returns
        // true.
        if (ShowAutomations.Any(a => holders.Contains(a.TargetId))) return true;
        if (VisualiserLayout.PlacesAnyOf(fixtures)) return true;
        if (PaletteListEdits.HoldAnyOf(Palettes, fixtures)) return true;
        // The keys are built once, independent of any single program, and then tested against
        // every program in every bank.
        var keys = FixtureRemovalKeys.ForAnyProgram(fixtures, channels, addresses, holders);
        return Banks.SelectMany(b => b.Programs).Any(p => FixtureRemovalKeys.Holds(p, keys));
    }

    /// The removal's arguments as sets, and the holders: the fixtures and the channels together.
    private static (HashSet<Guid> Fixtures, HashSet<Guid> Channels, HashSet<int> Addresses, HashSet<Guid> Holders)
        HeldCopy(
            IReadOnlyCollection<Guid>? fixtureIds,
            IReadOnlyCollection<Guid>? channelIds,
            IReadOnlyCollection<int>? dmxAddresses) {
        // An argument that already is a HashSet is used itself, not copied. Null becomes an empty
        // set.
        var fixtures = fixtureIds as HashSet<Guid> ?? [.. fixtureIds ?? []];
        var channels = channelIds as HashSet<Guid> ?? [.. channelIds ?? []];
        var addresses = dmxAddresses as HashSet<int> ?? [.. dmxAddresses ?? []];
        // Holders are a new set, so adding the channel ids never changes the fixture set.
        var holders = new HashSet<Guid>(fixtures);
        foreach (var id in channels) holders.Add(id);
        return (fixtures, channels, addresses, holders);
    }

    /// Removes deleted fixtures' data across banks and programs, automations, placements and palettes. Holding nothing
    /// of them, the show is returned unchanged.
    public ShowState WithDeletedFixtures(
        IReadOnlyCollection<Guid> deletedFixtureIds,
        IReadOnlyCollection<Guid> deletedChannelIds,
        IReadOnlyCollection<int> deletedDmxAddresses,
        // Needed when palettes hold the deleted fixtures in a show with palette links.
        IReadOnlyDictionary<Guid, FixtureRecord>? fixtures = null) {
        // The plain deletion runs first. Palette links are handled only afterwards.
        var (next, deletedFixtures) = WithDeletedFixturesCopy(deletedFixtureIds, deletedChannelIds, deletedDmxAddresses);
        // Nothing matched: the same instance is returned.
        if (ReferenceEquals(next, this)) return this;
        // The palettes are untouched, or no program has palette links, so no relinking is needed.
        if (ReferenceEquals(next.Palettes, Palettes) || !next.HasPaletteLinks) return next;
        if (fixtures is null)
            throw new InvalidOperationException(
                "Deleting fixtures that palettes hold, in a show with palette links, needs the fixtures; dispatch it through the mutation dispatcher.");
        // The surviving index is the full fixture index minus the deleted fixture ids.
        var survivors = fixtures.Where(f => !deletedFixtures.Contains(f.Key)).ToDictionary(f => f.Key, f => f.Value);
        // Replays the palette links using this show's pre-deletion palettes, the full index and
        // the surviving index.
        return PaletteLinks.WithPalettesReplayed(next, Palettes, fixtures, survivors);
    }

    /// The deletion without relinking palette links: the new show, and the deleted fixtures.
    private (ShowState Show, HashSet<Guid> DeletedFixtures) WithDeletedFixturesCopy(
        IReadOnlyCollection<Guid>? deletedFixtureIds,
        IReadOnlyCollection<Guid>? deletedChannelIds,
        IReadOnlyCollection<int>? deletedDmxAddresses) {
        // With all three inputs null or empty, the show and an empty deleted set are returned.
        if ((deletedFixtureIds is null || deletedFixtureIds.Count == 0)
            && (deletedChannelIds is null || deletedChannelIds.Count == 0)
            && (deletedDmxAddresses is null || deletedDmxAddresses.Count == 0))
            return (this, []);

        var (deletedFixtures, deletedChannels, deletedAddresses, deletedHolders) =
            HeldCopy(deletedFixtureIds, deletedChannelIds, deletedDmxAddresses);

        // The list is filtered only when some automation targets a deleted holder, so the old
        // reference survives otherwise and the unchanged check below can hold.
        var filteredAutomations = ShowAutomations.Any(a => deletedHolders.Contains(a.TargetId))
            ? ShowAutomations.Where(a => !deletedHolders.Contains(a.TargetId)).ToImmutableList().WithValueSemantics()
            : ShowAutomations;
        var visualiserLayout = VisualiserLayout.WithoutPlacements(deletedFixtures);
        var palettes = PaletteListEdits.WithoutFixtures(Palettes, deletedFixtures);

        var anyBankChanged = false;
        var banks = new List<BankState>(Banks.Count);
        foreach (var bank in Banks) {
            // Each program is reduced through WithoutDeleted, which returns the same instance when
            // it holds none of the keys.
            var programs = bank.Programs.Select(p => WithoutDeleted(p, deletedFixtures, deletedChannels, deletedAddresses, deletedHolders)).ToList();
            // Compares each result with the original program at the same position, so a bank is
            // rebuilt only when one of its programs changed.
            var bankChanged = programs.Where((p, i) => !ReferenceEquals(p, bank.Programs[i])).Any();
            anyBankChanged |= bankChanged;
            banks.Add(bankChanged
                ? bank with { Programs = programs.ToImmutableList().WithValueSemantics() }
                : bank);
        }

        // Every part unchanged by reference: the same instance is returned together with the
        // deleted set.
        if (!anyBankChanged && ReferenceEquals(filteredAutomations, ShowAutomations) &&
            ReferenceEquals(visualiserLayout, VisualiserLayout) && ReferenceEquals(palettes, Palettes))
            return (this, deletedFixtures);

        var newBanks = anyBankChanged
            ? banks.ToImmutableList().WithValueSemantics()
            : Banks;
        return (this with {
            Banks = newBanks,
            ShowAutomations = filteredAutomations,
            VisualiserLayout = visualiserLayout,
            Palettes = palettes
        }, deletedFixtures);
    }

    /// <summary>
    /// True when any program in any bank has a palette link.
    /// </summary>
    private bool HasPaletteLinks => Banks.Any(b => b.Programs.Any(p => !p.PaletteLinks.IsEmpty));

    private static ProgramState WithoutDeleted(
        ProgramState program,
        HashSet<Guid> deletedFixtures,
        HashSet<Guid> deletedChannels,
        HashSet<int> deletedAddresses,
        HashSet<Guid> holders) {
        // Keys are resolved per program. An empty set skips every shape and keeps the program
        // instance.
        var keys = FixtureRemovalKeys.Resolve(program, deletedFixtures, deletedChannels, deletedAddresses, holders);
        if (keys.IsEmpty) return program;
        // Each registered shape removes its share in turn from the program the previous shape
        // returned.
        return FixtureScopedProgramData.Registry.Aggregate(program, (acc, shape) => shape.Remove(acc, keys));
    }

    /// Copies the cloned fixtures' data in every program and places the copies beside their sources.
    public ShowState WithClonedFixtureData(
        IReadOnlyList<FixtureCloneMap> clones,
        IReadOnlyCollection<FixtureRecord>? fixtures) {
        // A null or empty clone list returns the show unchanged.
        if (clones is null || clones.Count == 0) return this;
        // Copies are placed beside their source fixtures in the visualiser layout.
        var visualiserLayout = VisualiserLayout.WithCopiesBeside(clones);
        var visualiserChanged = !ReferenceEquals(visualiserLayout, VisualiserLayout);
        var banks = new List<BankState>(Banks.Count);
        foreach (var bank in Banks) {
            var bankChanged = false;
            var programs = new List<ProgramState>(bank.Programs.Count);
            foreach (var program in bank.Programs) {
                var cloned = WithCloned(program, clones);
                // visualiserChanged also serves as the overall change flag, set when any program
                // changed.
                if (!ReferenceEquals(cloned, program)) { bankChanged = true; visualiserChanged = true; }
                programs.Add(cloned);
            }
            banks.Add(bankChanged
                ? bank with { Programs = programs.ToImmutableList().WithValueSemantics() }
                : bank);
        }
        if (!visualiserChanged) return this;
        // Unchanged banks keep their instances, but the bank list is rebuilt. The links are then
        // replayed for the clones using the pre-clone palettes and the folded fixture index.
        var result = this with { Banks = banks.ToImmutableList().WithValueSemantics(), VisualiserLayout = visualiserLayout };
        return PaletteLinks.WithClonesReplayed(result, Palettes, PaletteLinks.Fold(fixtures), clones);
    }

    private static ProgramState WithCloned(ProgramState program, IReadOnlyList<FixtureCloneMap> clones) {
        // Keys are resolved per program and then applied by every registered shape in turn.
        var cloneKeys = FixtureCloneKeys.Resolve(program, clones);
        // Every shape registered, so a future shape needs no line here.
        return FixtureScopedProgramData.Registry.Aggregate(program, (acc, shape) => shape.Clone(acc, cloneKeys));
    }

    /// <summary>
    /// Rebuilds the active program's fader states and overrides from the given fixtures. It returns
    /// unchanged when there is no active program.
    /// </summary>
    public ShowState WithRebuiltStates(IReadOnlyCollection<FixtureRecord> fixtures) {
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;

        // The fixture index is built only when the program has palette links. Otherwise an empty
        // index is passed.
        var index = !activeProgram.PaletteLinks.IsEmpty
            ? PaletteLinks.Fold(fixtures)
            : ImmutableDictionary<Guid, FixtureRecord>.Empty;
        var values = new ProgramChannelValues(activeProgram, Palettes, index);
        var states = new List<FaderState>();
        var overrides = new List<FaderProgramData>();
        foreach (var fixture in fixtures) {
            // Fixtures with a start address of zero or less get no faders.
            if (fixture.AbsoluteStartAddress <= 0) continue;

            foreach (var channel in fixture.Channels) {
                // Virtual dimmer channels get no fader state.
                if (channel.Metadata.Function == ChannelType.VirtualDimmer) continue;

                // `For` returns the resolved values and, through `out`, the stored ones. When the
                // two are the same reference, no palette resolution changed them.
                var resolved = values.For(fixture, channel, out var stored);
                var state = FaderState.Assemble(fixture, channel, resolved);
                states.Add(state);
                // Where the resolved values differ from the stored ones, the override keeps the stored ones.
                overrides.Add(FaderProgramData.FromFaderState(
                    ReferenceEquals(resolved, stored) ? state : FaderState.Assemble(fixture, channel, stored)));
            }
        }

        var immutableStates = states.ToImmutableList().WithValueSemantics();
        var overridesBuilder = ImmutableDictionary.CreateBuilder<Guid, FaderProgramData>();
        // States and overrides were filled in lockstep, so index i pairs them. Overrides are
        // rebuilt from scratch, which drops entries for channels no longer produced. A repeated
        // state id keeps the last override.
        for (var i = 0; i < states.Count; i++)
            overridesBuilder[states[i].Id] = overrides[i];
        var immutableOverrides = overridesBuilder.ToImmutable();
        // The rebuild reproduced both the stored states and the overrides, so the same instance is
        // returned.
        if (immutableStates.Equals(activeProgram.States) && SameOverrides(immutableOverrides, activeProgram.Overrides))
            return this;
        var newProgram = activeProgram with { States = immutableStates, Overrides = immutableOverrides };
        return WithUpdatedProgram(newProgram);
    }

    /// Ensures the active program holds the given fader states; one at a DMX address already held takes over
    /// that slot under its own id.
    public ShowState WithEnsuredFaderStates(IReadOnlyList<FaderState> faderStates) {
        // Returns unchanged for null or empty input or when there is no active program.
        if (faderStates is null || faderStates.Count == 0) return this;
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;

        var states = activeProgram.States;
        // Seeded with existing ids, so already-held states are skipped below.
        var knownIds = new HashSet<Guid>(states.Count);
        for (var i = 0; i < states.Count; i++) knownIds.Add(states[i].Id);

        List<FaderState>? toAdd = null;
        Dictionary<int, FaderState>? toReplace = null;

        for (var i = 0; i < faderStates.Count; i++) {
            var fs = faderStates[i];
            // Skips states with an empty id. HashSet.Add also skips ids already held or already
            // seen earlier in this batch, and records new ones.
            if (fs.Id == Guid.Empty || !knownIds.Add(fs.Id))
                continue;

            var occupant = -1;
            // Only a positive address looks for an occupant, which is the first existing state at
            // that address.
            if (fs.DmxAddress > 0) {
                for (var o = 0; o < states.Count; o++)
                    if (states[o].DmxAddress == fs.DmxAddress) { occupant = o; break; }
            }
            // Each occupant is taken over once per batch: it keeps all its fields but takes the
            // incoming id. A second incoming state at the same address is appended. Example:
            // states [X@10] with incoming [A@10, B@10] turns X into id A at index 0 and appends B.
            if (occupant >= 0 && (toReplace is null || !toReplace.ContainsKey(occupant))) {
                (toReplace ??= [])[occupant] = states[occupant] with { Id = fs.Id };
                continue;
            }
            (toAdd ??= []).Add(fs);
        }

        if (toAdd is null && toReplace is null) return this;

        var result = states;
        // Replacements go in before appends, so the occupant indices taken from the original list
        // are still valid.
        if (toReplace is not null)
            foreach (var (index, state) in toReplace)
                result = result.SetItem(index, state).WithValueSemantics();
        if (toAdd is not null)
            result = result.AddRange(toAdd).WithValueSemantics();
        var newProgram = activeProgram with { States = result };
        return WithUpdatedProgram(newProgram);
    }

    // The same keys with equal values.
    private static bool SameOverrides(IReadOnlyDictionary<Guid, FaderProgramData> a, IReadOnlyDictionary<Guid, FaderProgramData> b) =>
        a.Count == b.Count && a.All(o => b.TryGetValue(o.Key, out var other) && Equals(o.Value, other));

    public static ShowState FromPersistence(
        ShowWithBanksState persistedState,
        Guid showId,
        string showName = "",
        int activeBankIndex = 0,
        int activeProgramIndex = 0) {
        // Throws on a null persisted state.
        ArgumentNullException.ThrowIfNull(persistedState);
        var banks = persistedState.Banks;
        // An empty persisted show gets one default bank holding one default program.
        if (banks.Count == 0) banks = DefaultBanks();
        // Banks are sorted by their Order field, which the reorder methods keep equal to list
        // position.
        banks = banks.OrderBy(b => b.Order).ToImmutableList().WithValueSemantics();
        var bankCount = banks.Count;
        // Example: index 5 with 3 banks clamps to 2, and -1 clamps to 0.
        var bankIndex = bankCount > 0 ? Math.Clamp(activeBankIndex, 0, bankCount - 1) : 0;
        // The list is never empty here after the default fallback.
        var bank = banks[bankIndex];
        var programCount = bank.Programs.Count;
        // Clamped like the bank index. A bank with no programs leaves ActiveProgramId as
        // Guid.Empty.
        var programIndex = programCount > 0 ? Math.Clamp(activeProgramIndex, 0, programCount - 1) : 0;
        var program = programCount > 0 ? bank.Programs[programIndex] : null;
        return new ShowState {
            Banks = banks,
            ActiveBankId = bank.Id,
            ActiveProgramId = program?.Id ?? Guid.Empty,
            IsProgramTransitioning = false,
            ShowId = showId,
            ShowName = showName,
            ShowAutomations = persistedState.ShowAutomations,
            UseSharedRigLayout = persistedState.UseSharedRigLayout,
            RigLayout = persistedState.RigLayout,
            VisualiserLayout = persistedState.VisualiserLayout,
            Palettes = persistedState.Palettes,
            MasterLevel = persistedState.Masters.Level,
            MasterSpeed = persistedState.Masters.Speed,
            IsOscillatorEnabled = persistedState.Masters.Automation.Oscillators,
            IsAudioEnabled = persistedState.Masters.Automation.Audio,
            IsMidiEnabled = persistedState.Masters.Automation.Midi,
            IsVstEnabled = persistedState.Masters.Automation.Vst
        };
    }

    private static ImmutableListWithValueSemantics<BankState> DefaultBanks() {
        // One bank and one program, both named Default with Order 0. The ids are whatever the
        // state types default to.
        var program = new ProgramState { Name = "Default", Order = 0 };
        var bank = new BankState {
            Name = "Default",
            Order = 0,
            Programs = new[] { program }.ToImmutableList().WithValueSemantics()
        };
        return new[] { bank }.ToImmutableList().WithValueSemantics();
    }

    // ------ Virtual dimmer values ------

    public ShowState WithVirtualDimmerValue(Guid fixtureId, byte value) =>
        WithVirtualDimmerValues([new(fixtureId, value)]);

    /// <summary>
    /// Sets each flushed value in the active program's dimmer map. A later flush for the same
    /// fixture overwrites an earlier one. Empty input or no active program returns the show
    /// unchanged.
    /// </summary>
    public ShowState WithVirtualDimmerValues(IReadOnlyList<VirtualDimmerFlush> values) {
        if (values.Count == 0) return this;
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;
        var builder = activeProgram.VirtualDimmerValues.ToBuilder();
        foreach (var flush in values) builder[flush.FixtureId] = flush.Value;
        var updated = builder.ToImmutable();
        // When the builder hands back the original dictionary, nothing changed and the show is
        // returned as is.
        if (ReferenceEquals(updated, activeProgram.VirtualDimmerValues)) return this;
        var newProgram = activeProgram with { VirtualDimmerValues = updated };
        return WithUpdatedProgram(newProgram);
    }

    public ShowState WithRemovedVirtualDimmerValue(Guid fixtureId) {
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;
        // Removing an absent key leaves the dictionary instance unchanged, so the show is returned
        // as is.
        var updated = activeProgram.VirtualDimmerValues.Remove(fixtureId);
        if (ReferenceEquals(updated, activeProgram.VirtualDimmerValues)) return this;
        var newProgram = activeProgram with { VirtualDimmerValues = updated };
        return WithUpdatedProgram(newProgram);
    }

    // ------ Canvas updates within ActiveProgram ------

    public ShowState WithUpdatedCanvas(Guid canvasId, Func<CanvasState, CanvasState> updater) {
        ArgumentNullException.ThrowIfNull(updater);
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;
        var canvases = activeProgram.CanvasStates;
        var index = -1;
        for (var i = 0; i < canvases.Count; i++) {
            if (canvases[i].Id == canvasId) { index = i; break; }
        }
        if (index < 0) return this;
        var existing = canvases[index];
        var updated = updater(existing);
        if (updated.Equals(existing)) return this;
        var newCanvases = canvases.SetItem(index, updated).WithValueSemantics();
        var newProgram = activeProgram with { CanvasStates = newCanvases };
        return WithUpdatedProgram(newProgram);
    }

    /// <summary>
    /// Updates the canvas at a position without comparing the result, so any in-range call builds a
    /// new show.
    /// </summary>
    public ShowState WithUpdatedCanvasAt(int canvasIndex, Func<CanvasState, CanvasState> updater) {
        ArgumentNullException.ThrowIfNull(updater);
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;
        var canvases = activeProgram.CanvasStates;
        if (canvasIndex < 0 || canvasIndex >= canvases.Count) return this;
        var updated = updater(canvases[canvasIndex]);
        var newCanvases = canvases.SetItem(canvasIndex, updated).WithValueSemantics();
        var newProgram = activeProgram with { CanvasStates = newCanvases };
        return WithUpdatedProgram(newProgram);
    }

    /// <summary>
    /// Appends the canvas to the active program without an id check.
    /// </summary>
    public ShowState WithAddedCanvas(CanvasState canvas) {
        ArgumentNullException.ThrowIfNull(canvas);
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;
        var newCanvases = activeProgram.CanvasStates.Add(canvas).WithValueSemantics();
        var newProgram = activeProgram with { CanvasStates = newCanvases };
        return WithUpdatedProgram(newProgram);
    }

    public ShowState WithRemovedCanvas(Guid canvasId) {
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;
        var canvases = activeProgram.CanvasStates;
        var newCanvases = canvases.Where(c => c.Id != canvasId).ToImmutableList().WithValueSemantics();
        // The count is unchanged when no canvas had the id.
        if (newCanvases.Count == canvases.Count) return this;
        // Refuses to remove the program's last canvas and returns the show unchanged.
        if (newCanvases.Count == 0) return this;
        var newProgram = activeProgram with { CanvasStates = newCanvases };
        return WithUpdatedProgram(newProgram);
    }

    /// <summary>
    /// Finds the canvas by position, then the first content by Name, then the first parameter by
    /// Name. Any miss returns the show unchanged. The new value is not compared with the old one.
    /// </summary>
    public ShowState WithUpdatedSceneParameter(int canvasIndex, string contentName, string parameterName, object? newValue) {
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;
        var canvases = activeProgram.CanvasStates;
        if (canvasIndex < 0 || canvasIndex >= canvases.Count) return this;
        var canvas = canvases[canvasIndex];
        var contentIndex = -1;
        for (var i = 0; i < canvas.ContentStates.Count; i++) {
            if (canvas.ContentStates[i].Name == contentName) { contentIndex = i; break; }
        }
        if (contentIndex < 0) return this;
        var content = canvas.ContentStates[contentIndex];
        var paramIndex = -1;
        for (var i = 0; i < content.Parameters.Count; i++) {
            if (content.Parameters[i].Name == parameterName) { paramIndex = i; break; }
        }
        if (paramIndex < 0) return this;
        var newParam = content.Parameters[paramIndex] with { Value = newValue };
        var newParams = content.Parameters.SetItem(paramIndex, newParam).WithValueSemantics();
        var newContent = content with { Parameters = newParams };
        var newContents = canvas.ContentStates.SetItem(contentIndex, newContent).WithValueSemantics();
        var newCanvas = canvas with { ContentStates = newContents };
        var newCanvases = canvases.SetItem(canvasIndex, newCanvas).WithValueSemantics();
        var newProgram = activeProgram with { CanvasStates = newCanvases };
        return WithUpdatedProgram(newProgram);
    }

    /// <summary>
    /// Appends the program to the active bank and makes it the active program.
    /// </summary>
    public ShowState WithAddedProgramToActiveBank(ProgramState program) {
        ArgumentNullException.ThrowIfNull(program);
        var bankIndex = ActiveBankIndex;
        if (bankIndex < 0 || bankIndex >= Banks.Count) return this;
        var bank = Banks[bankIndex];
        var newPrograms = bank.Programs.Add(program).WithValueSemantics();
        var newBank = bank with { Programs = newPrograms };
        var newBanks = Banks.SetItem(bankIndex, newBank).WithValueSemantics();
        return this with { Banks = newBanks, ActiveProgramId = program.Id };
    }

    /// Removes the program with the given id wherever it lives; refuses the last program of its bank.
    public ShowState WithRemovedProgramById(Guid programId) {
        // Searches the banks in order and acts on the first bank holding the id.
        for (var bankIndex = 0; bankIndex < Banks.Count; bankIndex++) {
            var bank = Banks[bankIndex];
            var programIndex = -1;
            for (var i = 0; i < bank.Programs.Count; i++) {
                if (bank.Programs[i].Id == programId) { programIndex = i; break; }
            }
            if (programIndex < 0) continue;
            // A bank's only program is never removed.
            if (bank.Programs.Count <= 1) return this;
            var newPrograms = bank.Programs.RemoveAt(programIndex).WithValueSemantics();
            var newBanks = Banks.SetItem(bankIndex, bank with { Programs = newPrograms }).WithValueSemantics();
            var newActiveProgramId = ActiveProgramId;
            // When the active program is removed, the program now at the same index takes over, or
            // the new last one. Example: removing active C from [A, B, C] picks index min(2, 1) =
            // 1, which is B.
            if (programId == ActiveProgramId) {
                var newIndex = Math.Min(programIndex, newPrograms.Count - 1);
                newActiveProgramId = newPrograms[newIndex].Id;
            }
            return this with { Banks = newBanks, ActiveProgramId = newActiveProgramId };
        }
        return this;
    }

    public ShowState WithInsertedProgramToActiveBank(ProgramState program, int index) {
        ArgumentNullException.ThrowIfNull(program);
        var bankIndex = ActiveBankIndex;
        if (bankIndex < 0 || bankIndex >= Banks.Count) return this;
        var bank = Banks[bankIndex];
        var programs = bank.Programs;
        // Example: index -3 inserts at 0, and 10 with two programs appends at 2. The inserted
        // program becomes active.
        var clamped = Math.Clamp(index, 0, programs.Count);
        var newPrograms = programs.Insert(clamped, program).WithValueSemantics();
        var newBank = bank with { Programs = newPrograms };
        var newBanks = Banks.SetItem(bankIndex, newBank).WithValueSemantics();
        return this with { Banks = newBanks, ActiveProgramId = program.Id };
    }

    /// <summary>
    /// Updates the active bank's program at a position. The result is not compared and the
    /// program's id is not checked.
    /// </summary>
    public ShowState WithUpdatedProgramInActiveBank(int programIndex, Func<ProgramState, ProgramState> updater) {
        ArgumentNullException.ThrowIfNull(updater);
        var bankIndex = ActiveBankIndex;
        if (bankIndex < 0 || bankIndex >= Banks.Count) return this;
        var bank = Banks[bankIndex];
        var programs = bank.Programs;
        if (programIndex < 0 || programIndex >= programs.Count) return this;
        var updated = updater(programs[programIndex]);
        var newPrograms = programs.SetItem(programIndex, updated).WithValueSemantics();
        var newBank = bank with { Programs = newPrograms };
        var newBanks = Banks.SetItem(bankIndex, newBank).WithValueSemantics();
        return this with { Banks = newBanks };
    }

    /// <summary>
    /// Moves a program within the active bank. Out-of-range indices or a no-op move return the show
    /// unchanged.
    /// </summary>
    public ShowState WithReorderedProgramsInActiveBank(int fromIndex, int toIndex) {
        var bankIndex = ActiveBankIndex;
        if (bankIndex < 0 || bankIndex >= Banks.Count) return this;
        var bank = Banks[bankIndex];
        var programs = bank.Programs.ToList();
        if (fromIndex < 0 || fromIndex >= programs.Count || toIndex < 0 || toIndex >= programs.Count || fromIndex == toIndex)
            return this;
        var item = programs[fromIndex];
        programs.RemoveAt(fromIndex);
        // The insert uses the list after removal. Example: moving 0 to 2 in [A, B, C] gives [B, C,
        // A].
        programs.Insert(toIndex, item);
        // Every program's Order is rewritten to its new position, so FromPersistence's sort keeps
        // the order after a reload.
        for (var i = 0; i < programs.Count; i++)
            programs[i] = programs[i] with { Order = i };
        var newBank = bank with { Programs = programs.ToImmutableList().WithValueSemantics() };
        var newBanks = Banks.SetItem(bankIndex, newBank).WithValueSemantics();
        return this with { Banks = newBanks };
    }

    /// <summary>
    /// Same move-and-renumber as for programs, applied to banks with their Order fields.
    /// </summary>
    public ShowState WithReorderedBanks(int fromIndex, int toIndex) {
        var banks = Banks.ToList();
        if (fromIndex < 0 || fromIndex >= banks.Count || toIndex < 0 || toIndex >= banks.Count || fromIndex == toIndex)
            return this;
        var item = banks[fromIndex];
        banks.RemoveAt(fromIndex);
        banks.Insert(toIndex, item);
        for (var i = 0; i < banks.Count; i++)
            banks[i] = banks[i] with { Order = i };
        return this with { Banks = banks.ToImmutableList().WithValueSemantics() };
    }

    /// <summary>
    /// Appends the bank and makes it active, along with its first program, or Guid.Empty when it
    /// has none.
    /// </summary>
    public ShowState WithAddedBank(BankState bank) {
        ArgumentNullException.ThrowIfNull(bank);
        var newBanks = Banks.Add(bank).WithValueSemantics();
        return this with {
            Banks = newBanks,
            ActiveBankId = bank.Id,
            ActiveProgramId = bank.Programs.Count > 0 ? bank.Programs[0].Id : Guid.Empty
        };
    }

    public ShowState WithUpdatedBank(Guid bankId, Func<BankState, BankState> updater) {
        ArgumentNullException.ThrowIfNull(updater);
        var index = -1;
        for (var i = 0; i < Banks.Count; i++) {
            if (Banks[i].Id == bankId) { index = i; break; }
        }
        if (index < 0) return this;
        var updated = updater(Banks[index]);
        // Record equality: an updater returning an equal bank leaves the show unchanged.
        if (updated == Banks[index]) return this;
        return this with { Banks = Banks.SetItem(index, updated).WithValueSemantics() };
    }

    /// <summary>
    /// Removes by id through WithRemovedBank, so the last bank is never removed.
    /// </summary>
    public ShowState WithRemovedBankById(Guid bankId) {
        for (var i = 0; i < Banks.Count; i++) {
            if (Banks[i].Id == bankId) return WithRemovedBank(i);
        }
        return this;
    }

    /// <summary>
    /// Finds the bank's position and delegates to WithReorderedBanks. An unknown id returns the
    /// show unchanged.
    /// </summary>
    public ShowState WithReorderedBanksById(Guid bankId, int toIndex) {
        for (var i = 0; i < Banks.Count; i++) {
            if (Banks[i].Id == bankId) return WithReorderedBanks(i, toIndex);
        }
        return this;
    }

    /// <summary>Removes the bank at the given index, preserving at least one bank.</summary>
    public ShowState WithRemovedBank(int bankIndex) {
        if (bankIndex < 0 || bankIndex >= Banks.Count) return this;
        // At least one bank always remains.
        if (Banks.Count <= 1) return this;
        var removed = Banks[bankIndex];
        var newBanks = Banks.RemoveAt(bankIndex).WithValueSemantics();
        var newActiveBankId = ActiveBankId;
        var newActiveProgramId = ActiveProgramId;
        // Removing the active bank activates the bank now at the same index, or the new last one,
        // along with that bank's first program.
        if (removed.Id == ActiveBankId) {
            var newIndex = Math.Min(bankIndex, newBanks.Count - 1);
            newIndex = Math.Max(0, newIndex);
            var newBank = newBanks[newIndex];
            newActiveBankId = newBank.Id;
            newActiveProgramId = newBank.Programs.Count > 0 ? newBank.Programs[0].Id : Guid.Empty;
        }
        return this with { Banks = newBanks, ActiveBankId = newActiveBankId, ActiveProgramId = newActiveProgramId };
    }

    /// <summary>
    /// Replaces the bank at a position without comparing the result.
    /// </summary>
    public ShowState WithUpdatedBank(int bankIndex, Func<BankState, BankState> updater) {
        ArgumentNullException.ThrowIfNull(updater);
        if (bankIndex < 0 || bankIndex >= Banks.Count) return this;
        var updated = updater(Banks[bankIndex]);
        var newBanks = Banks.SetItem(bankIndex, updated).WithValueSemantics();
        return this with { Banks = newBanks };
    }

    // ------ In-place fader mutation within ActiveProgram ------

    public ShowState WithFaderUpdate(Guid faderId, Func<FaderState, FaderState> updater) {
        ArgumentNullException.ThrowIfNull(updater);
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;
        var states = activeProgram.States;
        var index = -1;
        for (var i = 0; i < states.Count; i++) {
            if (states[i].Id == faderId) { index = i; break; }
        }
        if (index < 0) return this;
        var updatedState = updater(states[index]);
        var newStates = states.SetItem(index, updatedState).WithValueSemantics();
        var newOverrides = activeProgram.Overrides.SetItem(faderId, FaderProgramData.FromFaderState(updatedState));
        var newProgram = activeProgram with { States = newStates, Overrides = newOverrides };
        return WithUpdatedProgram(newProgram);
    }

    /// Copies the fields onto the fader's override, and onto the materialised state when present.
    public ShowState WithFaderFlush(
        Guid channelId,
        FaderFields fields,
        FaderProgramData data,
        FaderState faderState) {
        // An empty channel id or an empty field set is a no-op.
        if (channelId == Guid.Empty || fields == FaderFields.None) return this;
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;
        var states = activeProgram.States;
        // The materialised state is found by the passed state's id, while the override is keyed by
        // the channel id.
        var stateIndex = -1;
        for (var i = 0; i < states.Count; i++) {
            if (states[i].Id == faderState.Id) { stateIndex = i; break; }
        }
        var hadOverride = activeProgram.Overrides.TryGetValue(channelId, out var previous);
        // Neither a materialised state nor an override exists: nothing to copy onto, and the show
        // is returned unchanged.
        if (stateIndex < 0 && !hadOverride) {
            return this;
        }
        // The override starts from the existing one, else from the materialised state.
        var source = hadOverride ? previous : FaderProgramData.FromFaderState(states[stateIndex]);
        // Only the flagged fields are copied from `data` onto the existing or derived override.
        var newOverrides = activeProgram.Overrides.SetItem(channelId, source.CopyFrom(data, fields));
        // The materialised state is updated only when it exists. Its flagged fields are copied
        // from the passed state.
        var newStates = stateIndex >= 0
            ? states.SetItem(stateIndex, states[stateIndex].CopyFrom(faderState, fields)).WithValueSemantics()
            : states;
        var newProgram = activeProgram with { States = newStates, Overrides = newOverrides };
        return WithUpdatedProgram(newProgram);
    }

    /// Copies each flush's fields onto the fader's override and materialised state in one copy.
    public ShowState WithFaderFlushBatch(IReadOnlyList<FaderFlush> flushes) {
        // Empty input or no active program returns the show unchanged.
        if (flushes.Count == 0) return this;
        var activeProgram = ActiveProgram;
        if (activeProgram is null) return this;
        var overridesBuilder = activeProgram.Overrides.ToBuilder();
        // States are copied into an array so that many flushes can edit it in place before one
        // list is built. A repeated id maps to its last index.
        var statesArray = new FaderState[activeProgram.States.Count];
        var indexById = new Dictionary<Guid, int>(activeProgram.States.Count);
        for (var i = 0; i < statesArray.Length; i++) {
            statesArray[i] = activeProgram.States[i];
            indexById[statesArray[i].Id] = i;
        }
        var anyStateChanged = false;
        foreach (var flush in flushes) {
            // Flushes without a channel id or fields are skipped, as in the single flush.
            if (flush.ChannelId == Guid.Empty || flush.Fields == FaderFields.None) continue;
            var haveIndex = indexById.TryGetValue(flush.State.Id, out var index);
            // Reads the builder, so a later flush for the same channel starts from the override an
            // earlier flush in this batch wrote.
            var hadOverride = overridesBuilder.TryGetValue(flush.ChannelId, out var previous);
            if (!haveIndex && !hadOverride) continue;
            // The index is valid here, because without an override the skip above required a known
            // state.
            var source = hadOverride ? previous : FaderProgramData.FromFaderState(statesArray[index]);
            overridesBuilder[flush.ChannelId] = source.CopyFrom(flush.Data, flush.Fields);
            if (haveIndex) {
                statesArray[index] = statesArray[index].CopyFrom(flush.State, flush.Fields);
                anyStateChanged = true;
            }
        }
        // A new States list is built only when some state was edited. The overrides are always
        // rebuilt, so this path yields a new show even when every flush was skipped.
        var newProgram = activeProgram with {
            States = anyStateChanged ? new ImmutableListWithValueSemantics<FaderState>(statesArray) : activeProgram.States,
            Overrides = overridesBuilder.ToImmutable()
        };
        return WithUpdatedProgram(newProgram);
    }
}
