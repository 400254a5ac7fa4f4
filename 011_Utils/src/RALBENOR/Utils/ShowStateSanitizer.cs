/*
 * Makes fixture Guids and fader Ids unique within a show before it is used. Fixtures are walked in
 * order, and each one is checked against the fixtures already kept and against the faders of
 * earlier fixtures. A fixture given a fresh Guid is appended to every group that held its old one.
 * When an enricher is supplied, its cache is filled once for the whole list, and then each fixture
 * passes through it before its faders are checked.
 */
using System.Collections.Immutable;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils.Interfaces;

namespace RALBENOR.Utils;

public sealed class ShowStateSanitizer : IShowStateSanitizer
{
    readonly IChannelMetadataEnricher? _metadataEnricher;

    /// <summary>
    /// Without an enricher, fixtures keep their metadata as they arrive.
    /// </summary>
    public ShowStateSanitizer() : this(null)
    {
    }

    public ShowStateSanitizer(IChannelMetadataEnricher? metadataEnricher)
    {
        _metadataEnricher = metadataEnricher;
    }

    /// <summary>
    ///   Gives a fixture whose Guid an earlier fixture already has a fresh
    ///   one, adding it to every group of the original, and gives faders
    ///   whose Id an earlier fixture's fader already has a fresh Id.
    /// </summary>
    public (IEnumerable<FixtureGroupState> Fixtures, IEnumerable<FixturesLogicalGroupState> Groups)
        SanitizeFixtures(IEnumerable<FixtureGroupState> fixtures,
                         IEnumerable<FixturesLogicalGroupState> groups)
    {
        var sanitized = new List<FixtureGroupState>();
        // A fresh list, so adding a copy's Guid to groups never alters the caller's sequence.
        var resultGroups = new List<FixturesLogicalGroupState>(groups);
        var allAddedFaders = new List<FixtureFaderState>();

        // Materialized once, because both the cache fill and the loop below enumerate it.
        var fixtureList = fixtures as IList<FixtureGroupState> ?? fixtures.ToList();
        // Prime the enricher's fixture cache once for the whole load.
        _metadataEnricher?.PrePopulateCache(fixtureList);

        foreach (var fixture in fixtureList)
        {
            var work = fixture;
            // Checked only against fixtures already kept. With A and B both holding Guid g, A
            // keeps g and B gets a new one.
            if (sanitized.Any(f => f.Guid.Equals(work.Guid)))
                work = work with { Guid = Guid.NewGuid() };

            // Falls back to the unenriched fixture when there is no enricher or it returns null.
            var enriched = _metadataEnricher?.EnrichFixtureMetadata(work) ?? work;

            var newFaders = SanitizeFixtureFaders(enriched.Faders, allAddedFaders);
            // Added after this fixture's own check, so only faders of earlier fixtures count as
            // taken.
            allAddedFaders.AddRange(newFaders);
            var sanitizedFixture = enriched with { Faders = Utils.WithValueSemantics(newFaders.ToImmutableList()) };

            // Compared with the input fixture, so a changed Guid always puts the copy in the
            // groups that list the old one.
            if (!sanitizedFixture.Guid.Equals(fixture.Guid))
                resultGroups = AddCopyToGroups(resultGroups, fixture, sanitizedFixture);

            sanitized.Add(sanitizedFixture);
        }

        return (sanitized, resultGroups);
    }

    /// <summary>
    ///   Adds the copy's Guid to every group that holds the original.
    /// </summary>
    static List<FixturesLogicalGroupState> AddCopyToGroups(List<FixturesLogicalGroupState> groups,
        FixtureGroupState original, FixtureGroupState copy)
    {
        var result = new List<FixturesLogicalGroupState>();
        foreach (var group in groups)
        {
            var updated = group;
            if (group.Fixtures.Any(id => id.Equals(original.Guid)))
            {
                var ids = group.Fixtures.ToList();
                ids.Add(copy.Guid);
                updated = updated with { Fixtures = Utils.WithValueSemantics(ids.ToImmutableList()) };
            }
            result.Add(updated);
        }
        return result;
    }

    public RALBENOR.Data.Fixtures.Show SanitizeShow(RALBENOR.Data.Fixtures.Show show)
    {
        Guard.IsNotNull(show, "show");
        var (fixtures, groups) = SanitizeFixtures(show.Fixtures, show.Groups);
        return show with
        {
            Fixtures = Utils.WithValueSemantics(fixtures.ToImmutableList()),
            Groups = Utils.WithValueSemantics(groups.ToImmutableList()),
        };
    }

    public IEnumerable<FixtureFaderState> SanitizeFixtureFaders(
        IEnumerable<FixtureFaderState> fixtureFaders,
        IEnumerable<FixtureFaderState> allAddedFaders)
    {
        Guard.IsNotNull(fixtureFaders, nameof(fixtureFaders));
        Guard.IsNotNull(allAddedFaders, nameof(allAddedFaders));

        var result = new List<FixtureFaderState>();
        foreach (var fader in fixtureFaders)
        {
            var current = fader;
            // A fader whose Id an earlier fixture's fader already has gets a
            // fresh one.
            if (allAddedFaders.Any(f => f.Id.Equals(fader.Id)))
                current = fader with { Id = Guid.NewGuid() };

            result.Add(current);
        }
        return result;
    }
}
