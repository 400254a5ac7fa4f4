/*
 * Clears MIDI automation for each target id in turn, passing one ShowState from step to step. Ids
 * of active faders get their MIDI event type, channel and id reset. Any other id loses its
 * show-level and program-level MIDI automation, and is then matched against the active bank's
 * programs by a hash-derived id.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RemoveMidiAutomation(IReadOnlyCollection<Guid> TargetIds) : ISetupShowMutation
{
    public string Description => "Remove MIDI automation";

    public ShowState Apply(ShowState state)
    {
        var state0 = state;
        // The fader id set is read once from the incoming state, so every target is classified
        // against the faders that were active before any update.
        var faderIds = state.ActiveFaders.Select(f => f.Id).ToHashSet();

        foreach (var targetId in TargetIds)
        {
            if (faderIds.Contains(targetId))
            {
                state0 = state0.WithFaderUpdate(targetId, f => f with
                {
                    MidiEventType = Data.MidiEventType.None,
                    MidiEventChannel = 0,
                    MidiEventId = 0
                });
            }
            else
            {
                state0 = state0.WithoutShowAutomation(targetId, AutomationSourceType.Midi);
                state0 = state0.WithoutProgramAutomation(targetId, AutomationSourceType.Midi);
                // Each removal receives the state returned by the one before it.
                state0 = RemoveActiveProgramMidiAutomation(state0, targetId);
            }
        }

        return state0;
    }

    /// <summary>
    /// Resets the MIDI fields only on the first program whose derived id equals targetId. The state
    /// comes back unchanged when there is no active bank or no program matches.
    /// </summary>
    private static ShowState RemoveActiveProgramMidiAutomation(ShowState state, Guid targetId)
    {
        var activeBank = state.ActiveBank;
        if (activeBank is null) return state;

        for (var i = 0; i < activeBank.Programs.Count; i++)
        {
            var program = activeBank.Programs[i];
            // For example, program "Intro" in bank "Main" hashes the string "Program_Intro_Main".
            if (DeriveTargetId("Program_" + program.Name + "_" + activeBank.Name) == targetId)
            {
                return state.WithUpdatedProgramInActiveBank(i, p => p with
                {
                    MidiEventType = Data.MidiEventType.None,
                    MidiEventChannel = 0,
                    MidiEventId = 0
                });
            }
        }

        return state;
    }

    /// <summary>
    /// Keeps the first 16 of the 32 SHA-256 bytes as the Guid, so the same name always yields the
    /// same id.
    /// </summary>
    internal static Guid DeriveTargetId(string stateName)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(stateName));
        var bytes = new byte[16];
        Array.Copy(hash, bytes, 16);
        return new Guid(bytes);
    }
}
