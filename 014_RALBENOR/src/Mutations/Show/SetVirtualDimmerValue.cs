using System;
using System.Collections.Generic;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Writes a per-fixture virtual dimmer value.
/// </summary>
/// <param name="FixtureId">
/// The fixture whose dimmer is being set.
/// </param>
/// <param name="Value">
/// The new dimmer value, 0–255.
/// </param>
/// <remarks>
/// <para>
/// <see cref="IFixtureStampedShowMutation.WithFixtures"/> stamps the
/// fixture records the apply path needs.
/// </para>
/// </remarks>
public sealed record SetVirtualDimmerValue(
    Guid FixtureId,
    byte Value
) :
    IPerformanceShowMutation,
    ILastWriteWins,
    IFixtureStampedShowMutation
{
    #region IFixtureStampedShowMutation

    /// <summary>
    /// Returns a sibling that carries <paramref name="fixtures"/>.
    /// </summary>
    /// <inheritdoc />
    public IShowMutation WithFixtures(
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures
    ) =>
        this with { Fixtures = fixtures };

    #endregion

    #region ILastWriteWins

    /// <summary>
    /// Single-key collapse — one virtual dimmer write key per fixture.
    /// </summary>
    /// <inheritdoc />
    public object WriteKey =>
        FaderWrite.VirtualDimmer(FixtureId);

    #endregion

    #region Touches

    /// <summary>
    /// The single virtual dimmer value the mutation mutates.
    /// </summary>
    public IEnumerable<AttributeKey> Touches =>
        new AttributeKey[]
        {
            new AttributeKey(FixtureId, AttributeKind.VirtualDimmer)
        };

    #endregion

    #region IMutation

    /// <summary>
    /// <c>"Set virtual dimmer"</c>.
    /// </summary>
    /// <inheritdoc />
    public string Description =>
        "Set virtual dimmer";

    #endregion

    #region IShowMutation

    /// <summary>
    /// The fixture records, stamped through
    /// <see cref="WithFixtures"/> prior to apply.
    /// </summary>
    public IReadOnlyDictionary<Guid, FixtureRecord> Fixtures
    {
        // Stays null until WithFixtures runs; Apply passes it straight to PaletteLinks, so an
        // unstamped instance reaches reconciliation without fixture records.
        get; init;
    }

    /// <summary>
    /// Runs palette-link reconciliation for the target fixture
    /// followed by <see cref="ShowState.WithVirtualDimmerValue"/>.
    /// </summary>
    /// <inheritdoc />
    public ShowState Apply(
        ShowState state
    ) =>
        PaletteLinks
            .WithHandWritesUnlinked(
                state,
                Fixtures,
                [],
                [
                    FixtureId
                ]
            )
            .WithVirtualDimmerValue(FixtureId, Value);

    #endregion
}
