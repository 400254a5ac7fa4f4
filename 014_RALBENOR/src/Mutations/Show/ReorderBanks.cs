using System.Text.Json.Serialization;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Reorders banks by moving one bank to a new position
/// in the parent device's bank collection.
/// </summary>
/// <param name="BankId">The bank to move.</param>
/// <param name="ToIndex">
/// Zero-based destination index into the parent device's bank collection.
/// </param>
public sealed record ReorderBanks(Guid BankId, int ToIndex)
    : ISetupShowMutation {
    /// <summary>
    /// Display label for this mutation.
    /// </summary>
    public string Description => "Reorder banks";

    /// <summary>
    /// Applies the bank reorder to the provided state.
    /// </summary>
    /// <param name="state">Show state to mutate.</param>
    /// <returns>Updated immutable show state.</returns>
    public ShowState Apply(ShowState state)
        => state.WithReorderedBanksById(BankId, ToIndex);
}
