namespace RALBENOR.Data.Models.State.FixtureScoped;

/// <summary>
/// One fixture-scoped <see cref="ProgramState"/> field's removal/restore/clone contract.
/// Registered once in <c>FixtureScopedProgramData.All</c>.
/// </summary>
public interface IFixtureScopedProgramData
{
    /// <summary>True when this field-instance value references a fixture being removed.</summary>
    bool Holds(ProgramState program, FixtureRemovalKeys keys);

    /// <summary>Returns <paramref name="program"/> with this field's removed-fixture content dropped or remapped.</summary>
    ProgramState Remove(ProgramState program, FixtureRemovalKeys keys);

    /// <summary>Clones this field's old-fixture content to its new fixture, preserving everything else. Returns <paramref name="program"/> unchanged on any key mismatch.</summary>
    ProgramState Clone(ProgramState program, FixtureCloneKeys keys);

    /// <summary>
    /// Undo-side mirror of <see cref="Remove"/>. Puts the half this field owns back, read verbatim from
    /// <paramref name="snapshot"/> - the program's own pre-removal state. Unlike <see cref="Clone"/>, the
    /// entries are written verbatim: an undo restores the program exactly. Returns <paramref name="program"/>
    /// unchanged on any key mismatch.
    /// </summary>
    ProgramState Restore(ProgramState program, ProgramState snapshot, FixtureRemovalKeys keys);
}
