/*
 * Snaps a batch of faders to their home values as one divisible show mutation. Apply first unlinks
 * the affected fixtures from their palettes using the Fixtures dictionary, so WithFixtures must
 * stamp it before Apply runs. It then writes each HomeValue. Only filters Updates by each entry's
 * Key, keeping the fader, value and key together.
 */
using System.ComponentModel.DataAnnotations;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

using JetBrains.Annotations;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Key is carried as given for Touches and Only and is not derived from FaderId here.
/// </summary>
[PublicAPI]
public readonly record struct BulkHomeUpdate(Guid FaderId, byte HomeValue, AttributeKey Key);

[PublicAPI]
public sealed record BulkSetFixturesToHome([Required] IReadOnlyList<BulkHomeUpdate> Updates) : IDivisiblePerformanceShowMutation, IFixtureStampedShowMutation
{
    /// <inheritdoc cref="IPerformanceShowMutation.Description"/>
    public string Description => "Clear to home";

    /// <inheritdoc cref="IPerformanceShowMutation.Touches"/>
    public IEnumerable<AttributeKey> Touches => Updates.Select(u => u.Key);
    #region Performance Divishards
    
    /// <inheritdoc cref="IPerformanceShowMutation.Only"/>
    public IPerformanceShowMutation Only(Func<AttributeKey, bool> keeps)
        => DivisibleShowMutations.For(this, Updates, u => u.Key, keeps, v => this with
        {
            Updates = v,
        });
    #endregion

    /// <inheritdoc cref="IFixtureStampedShowMutation.Fixtures"/>
    public IReadOnlyDictionary<Guid, FixtureRecord> Fixtures { get; init; } = null!;

    /// <inheritdoc cref="IFixtureStampedShowMutation.WithFixtures"/>
    public IShowMutation WithFixtures(IReadOnlyDictionary<Guid, FixtureRecord> fixtures) => this with
    {
        Fixtures = fixtures,
    };

    /// <inheritdoc cref="IMutation{T}.Apply"/>
    public ShowState Apply(ShowState state)
    {
        // Snap-to-home is a direct hand placement, so it also pulls every affected fixture out of its palette link (hand wins).
        state = state.WithHandWritesUnlinked(Fixtures, Updates.Select(u => u.FaderId));

        // Updates apply in list order, so a fader listed with 0 and then 255 ends at 255.
        foreach (var update in Updates)
        {
            // Only Value changes, and the with expression copies the fader's other fields.
            state = state.WithFaderUpdate(update.FaderId, f => f with
            {
                Value = update.HomeValue,
            });
        }

        return state;
    }
}
