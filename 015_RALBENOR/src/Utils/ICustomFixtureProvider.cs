using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using RALBENOR.Utils.Interfaces;

namespace RALBENOR.Utils;

/// <summary>
/// Holds V1 fixtures keyed by Id alongside V2 family-based fixtures. Both stores are read through
/// these members.
/// </summary>
public interface ICustomFixtureProvider : ICustomFixtureV2Lookup
{
    /// <summary>
    /// Adds the fixture, or replaces an existing entry with the same key.
    /// </summary>
    Task AddOrReplaceAsync(CustomFixture fixture, CancellationToken cancellationToken);
    /// <summary>
    /// Converts the presenter to a CustomFixture, stores it and returns the stored value.
    /// </summary>
    Task<CustomFixture> AddOrReplaceAsync(FixturePresenter fixture, CancellationToken cancellationToken);
    Task<IEnumerable<CustomFixture>> GetAllFixturesAsync(CancellationToken cancellationToken);
    Node CreateCustomFixturesNode(ILocalizationViewModel localization);
    bool IsCustomFixturesNode(Node node);
    /// <summary>
    /// Compares two library nodes as fixtures, separately from IsTheSameDmxMode for mode nodes.
    /// </summary>
    bool FixturesTheSame(Node node0, Node node1);
    bool IsCustomFixture(FixturePresenter fixture);
    Node CreateCustomFixtureNode(CustomFixture fixture);
    Node CreateCustomFixtureV2Node(CustomFixtureV2 fixture);
    Node CreateDmxModeNode(CustomFixture fixture, ILocalizationViewModel localization);
    bool IsTheSameDmxMode(Node node0, Node node1);
    /// <summary>
    /// Converts saved fixture-group state back into a V1 custom fixture.
    /// </summary>
    CustomFixture ConvertToCustomFixture(RALBENOR.Data.Models.State.FixtureGroupState fixture);
    FixturePresenter ConvertToFixture(CustomFixture fixture, ILocalizationViewModel localization);
    Task<bool> FixtureExistsAsync(CustomFixture customFixture, CancellationToken cancellationToken);
    Task DeleteAsync(CustomFixture customFixture, CancellationToken cancellationToken);

    // V2 family-based storage (coexists with Id-keyed V1 entries during Phase A migration)
    CustomFixtureV2 AddOrReplaceV2(CustomFixtureV2 fixture);
    /// <summary>
    /// Each V2 mutator saves on its own. Use SaveFamilyV2 when several changes must land together.
    /// </summary>
    List<CustomFixtureV2> GetAllFixturesV2();
    CustomFixtureV2? GetFixtureV2ById(Guid id);
    /// <summary>
    /// Returns false when no fixture has the given id.
    /// </summary>
    bool DeleteV2(Guid id);
    bool IsCustomFixtureV2(Guid id);

    // Atomic V2 family save: upsert all supplied fixtures and delete all listed ids in one
    // read-modify-write — the picker's create path uses this so one EditFamily failure cannot
    // leave a half-written family on disk (the other mutators each save independently).
    void SaveFamilyV2(IReadOnlyList<CustomFixtureV2> upserts, IReadOnlyList<Guid> deletedIds);

    Node CreateDmxModeV2Node(CustomFixtureV2 fixture, ILocalizationViewModel localization);

    /// <summary>
    /// V2 counterpart of ConvertToFixture.
    /// </summary>
    FixturePresenter ConvertV2ToFixture(CustomFixtureV2 fixture, ILocalizationViewModel localization);
}
