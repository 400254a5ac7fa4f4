using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;

namespace RALBENOR.Mutations.Show;

public sealed record CopyProgram(Guid SourceProgramId, Guid NewProgramId, string Name, int Order) : IReplayedSetupShowMutation, ILockedInLiveMutation
{
    public string Description => "Copy program as \"" + Name + "\"";

    public ShowState Apply(ShowState state)
    {
        // If NewProgramId already exists this does nothing, so a replay never adds a second copy.
        if (FindProgram(state, NewProgramId) is not null)
        {
            return state;
        }

        var source = FindProgram(state, SourceProgramId);
        if (source is null)
        {
            return state;
        }

        // A first copy starts with no MIDI event and zeroed channel and id.
        var copy = CopyProgramState(source, NewProgramId, Name, Order, MidiEventType.None, 0, 0);
        return state.WithAddedProgramToActiveBank(copy);
    }

    /// <summary>
    /// Rebuilds an existing copy from the current source. If either program is missing, the state
    /// is returned unchanged.
    /// </summary>
    public ShowState Reapply(ShowState state)
    {
        var source = FindProgram(state, SourceProgramId);
        if (source is null)
        {
            return state;
        }

        // The new program must already exist. Find it for its Id and MIDI event settings, then rebuild it from the source.
        var created = FindProgram(state, NewProgramId);
        if (created is null)
        {
            return state;
        }

        // Keeps the copy's own name, order and MIDI settings, so later edits to them survive the
        // rebuild.
        var rebuilt = CopyProgramState(source, created.Id, created.Name, created.Order, created.MidiEventType, created.MidiEventChannel, created.MidiEventId);
        return state with
        {
            // Not collection expressions: they build these lists through Add, which returns a new
            // list, so the show came out without banks.
            Banks = new(state.Banks.Select(bank => bank with
            {
                Programs = new(bank.Programs.Select(program => program.Id == created.Id ? rebuilt : program)),
            })),
        };
    }

    // Builds a copy of a program with the given id, name, order and MIDI event settings; canvas ids are derived by XOR so they differ from the source's.
    private static ProgramState CopyProgramState(ProgramState source, Guid newId, string name, int order, MidiEventType midiEventType, byte midiEventChannel, byte midiEventId)
    {
        // Each canvas id becomes cs.Id ^ source.Id ^ newId. This is deterministic, so Apply and
        // Reapply give the same canvas ids. XOR undoes itself, so applying the offset again
        // returns the source ids.
        var stripIdOffset = XorGuids(source.Id, newId);
        var canvasStates = new ImmutableListWithValueSemantics<CanvasState>(
            source.CanvasStates.Select(cs => cs with
            {
                Id = XorGuids(stripIdOffset, cs.Id),
            }));

        return source with
        {
            Id = newId,
            Name = name,
            Order = order,
            MidiEventType = midiEventType,
            MidiEventChannel = midiEventChannel,
            MidiEventId = midiEventId,
            CanvasStates = canvasStates,
        };
    }

    private static Guid XorGuids(Guid a, Guid b)
    {
        // Both guids are written and read back with the same Guid byte layout, so the XOR is
        // consistent.
        Span<byte> ab = stackalloc byte[16], bb = stackalloc byte[16];
        a.TryWriteBytes(ab);
        b.TryWriteBytes(bb);
        for (var i = 0; i < 16; i++)
        {
            ab[i] ^= bb[i];
        }

        return new Guid(ab);
    }

    private static ProgramState? FindProgram(ShowState state, Guid id) =>
        state.Banks.SelectMany(b => b.Programs).FirstOrDefault(p => p.Id == id);
}
