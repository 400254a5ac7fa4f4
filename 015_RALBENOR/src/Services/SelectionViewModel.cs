using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Services;

/// <summary>
/// What one selection operation changed. <see cref="SelectedFixtures"/> names every fixture whose
/// selection the operation touched (selected or deselected), so the groups holding them can be
/// re-evaluated.
/// </summary>
public sealed record ShowSelectionChange(
    IReadOnlyList<Guid> FixturesSelected,
    IReadOnlyList<Guid> FixturesDeselected,
    IReadOnlyList<Guid> FadersSelected,
    IReadOnlyList<Guid> FadersDeselected,
    bool OrderChanged = false,
    bool PixelsChanged = false)
{
    public static readonly ShowSelectionChange None = new([], [], [], []);

    public IReadOnlyList<Guid> SelectedFixtures => [.. FixturesSelected.Concat(FixturesDeselected).Distinct()];

    public bool SelectionChanged =>
        FixturesSelected.Count > 0 || FixturesDeselected.Count > 0
        || FadersSelected.Count > 0 || FadersDeselected.Count > 0
        || OrderChanged || PixelsChanged;
}

/// <summary>
/// The selection of a show: fixtures in the order they were picked, faders (each with the fixture
/// that owns it) and, for LED-mapped fixtures, a subset of their pixels. Every operation returns
/// the change it made; the presenter cache pushes that change to the visuals.
/// </summary>
internal sealed class SelectionViewModel
{
    private readonly List<Guid> fixtureOrder = [];
    private readonly HashSet<Guid> fixtures = [];
    private readonly Dictionary<Guid, Guid> faderOwners = [];
    private readonly Dictionary<Guid, HashSet<ushort>> pixels = [];

    public IReadOnlyList<Guid> SelectedFixtureIds => fixtureOrder;

    public IReadOnlySet<Guid> SelectedFaderIds => faderOwners.Keys.ToHashSet();

    public bool IsSelected(Guid fixtureId) => fixtures.Contains(fixtureId);

    /// <summary>The picked pixels of a fixture; null when the whole fixture is selected (none of its pixels picked alone).</summary>
    public IReadOnlySet<ushort>? GetPixelSubset(Guid fixtureId) =>
        pixels.TryGetValue(fixtureId, out HashSet<ushort>? subset) ? subset : null;

    /// <summary>Appends the fixtures not selected yet, keeping the given order.</summary>
    public ShowSelectionChange Add(IReadOnlyList<Guid> fixtureIds)
    {
        var selected = new List<Guid>();
        foreach (Guid id in fixtureIds)
            if (fixtures.Add(id))
            {
                fixtureOrder.Add(id);
                selected.Add(id);
            }
        return new(selected, [], [], []);
    }

    /// <summary>Deselects the fixtures, together with their faders and pixels.</summary>
    public ShowSelectionChange Remove(IReadOnlyList<Guid> fixtureIds)
    {
        var removed = fixtureIds.Where(fixtures.Remove).Distinct().ToList();
        var gone = fixtureIds.ToHashSet();
        fixtureOrder.RemoveAll(removed.Contains);
        List<Guid> fadersDeselected = [.. faderOwners.Where(p => gone.Contains(p.Value)).Select(p => p.Key)];
        foreach (Guid fader in fadersDeselected)
            faderOwners.Remove(fader);
        bool pixelsChanged = false;
        foreach (Guid id in gone)
            pixelsChanged |= pixels.Remove(id);
        return new(Array.Empty<Guid>(), removed, Array.Empty<Guid>(), fadersDeselected, PixelsChanged: pixelsChanged);
    }

    /// <summary>A new selection: exactly these fixtures in this order, no faders, no pixel subsets.</summary>
    public ShowSelectionChange ReplaceWith(IReadOnlyList<Guid> fixtureIds)
    {
        List<Guid> next = [.. fixtureIds.Distinct()];
        var nextSet = next.ToHashSet();
        List<Guid> deselected = [.. fixtureOrder.Where(id => !nextSet.Contains(id))];
        List<Guid> selected = [.. next.Where(id => !fixtures.Contains(id))];
        bool orderChanged = deselected.Count == 0 && selected.Count == 0 && !fixtureOrder.SequenceEqual(next);
        List<Guid> fadersDeselected = [.. faderOwners.Keys];
        bool pixelsChanged = pixels.Count > 0;

        fixtureOrder.Clear();
        fixtureOrder.AddRange(next);
        fixtures.Clear();
        fixtures.UnionWith(next);
        faderOwners.Clear();
        pixels.Clear();
        return new(selected, deselected, [], fadersDeselected, orderChanged, pixelsChanged);
    }

    public ShowSelectionChange Toggle(Guid fixtureId) =>
        fixtures.Contains(fixtureId) ? Remove([fixtureId]) : Add([fixtureId]);

    public ShowSelectionChange Clear() => ReplaceWith([]);

    /// <summary>
    /// Selects faders and their fixtures; without <paramref name="additive"/> every other fader is
    /// deselected.
    /// </summary>
    public ShowSelectionChange SelectFaders(IReadOnlyList<(Guid FaderId, Guid FixtureId)> faders, bool additive)
    {
        ShowSelectionChange owners = Add([.. faders.Select(f => f.FixtureId).Distinct()]);
        var wanted = faders.Select(f => f.FaderId).ToHashSet();
        List<Guid> deselected = additive ? [] : [.. faderOwners.Keys.Where(id => !wanted.Contains(id))];
        foreach (Guid id in deselected)
            faderOwners.Remove(id);
        var selected = new List<Guid>();
        foreach ((Guid faderId, Guid fixtureId) in faders)
            if (faderOwners.TryAdd(faderId, fixtureId))
                selected.Add(faderId);
        return new(owners.FixturesSelected, [], selected, deselected);
    }

    public ShowSelectionChange ToggleFader(Guid faderId, Guid fixtureId) =>
        faderOwners.Remove(faderId)
            ? new([], [], [], [faderId])
            : SelectFaders([(faderId, fixtureId)], additive: true);

    public ShowSelectionChange DeselectFaders(IReadOnlySet<Guid> faderIds)
    {
        List<Guid> deselected = [.. faderIds.Where(faderOwners.Remove)];
        return new([], [], [], deselected);
    }

    /// <summary>
    /// Picks pixels. Their fixtures join the selection; a fixture left with no picked pixel by a
    /// toggle leaves it.
    /// </summary>
    public ShowSelectionChange SelectPixels(IReadOnlyList<PixelRef> picked, PixelSelectMode mode)
    {
        if (mode == PixelSelectMode.Replace)
        {
            ShowSelectionChange cleared = ReplaceWith([.. picked.Select(p => p.FixtureId).Distinct()]);
            foreach (PixelRef p in picked)
                SubsetOf(p.FixtureId).Add(p.ChannelOffset);
            return cleared with { PixelsChanged = true };
        }

        var emptied = new List<Guid>();
        foreach (PixelRef p in picked)
        {
            HashSet<ushort> subset = SubsetOf(p.FixtureId);
            if (mode == PixelSelectMode.Toggle && !subset.Add(p.ChannelOffset))
            {
                subset.Remove(p.ChannelOffset);
                if (subset.Count == 0)
                    emptied.Add(p.FixtureId);
            }
            else
            {
                subset.Add(p.ChannelOffset);
            }
        }
        foreach (Guid id in emptied)
            pixels.Remove(id);
        ShowSelectionChange added = Add([.. picked.Select(p => p.FixtureId).Distinct().Where(id => !emptied.Contains(id))]);
        ShowSelectionChange removed = Remove([.. emptied.Where(id => !pixels.ContainsKey(id))]);
        return new(added.FixturesSelected, removed.FixturesDeselected, [], removed.FadersDeselected, PixelsChanged: picked.Count > 0);
    }

    /// <summary>Starts a box selection: the context holds the pixels picked before the box.</summary>
    public object BeginBoxSelect() =>
        new BoxSelectContext(pixels.ToDictionary(p => p.Key, p => p.Value.ToHashSet()), [.. fixtureOrder]);

    /// <summary>
    /// The selection as it was when the box started, plus the pixels now inside the box, so pixels
    /// the shrinking box leaves again drop out.
    /// </summary>
    public ShowSelectionChange BoxSelect(object context, IReadOnlyList<PixelRef> inBox)
    {
        var box = (BoxSelectContext)context;
        List<Guid> order = [.. box.Fixtures.Concat(inBox.Select(p => p.FixtureId)).Distinct()];
        var before = fixtures.ToHashSet();
        var after = order.ToHashSet();

        fixtureOrder.Clear();
        fixtureOrder.AddRange(order);
        fixtures.Clear();
        fixtures.UnionWith(order);
        pixels.Clear();
        foreach (KeyValuePair<Guid, HashSet<ushort>> p in box.Pixels)
            pixels[p.Key] = [.. p.Value];
        foreach (PixelRef p in inBox)
            SubsetOf(p.FixtureId).Add(p.ChannelOffset);

        return new([.. order.Where(id => !before.Contains(id))], [.. before.Where(id => !after.Contains(id))], [], [],
            PixelsChanged: true);
    }

    private HashSet<ushort> SubsetOf(Guid fixtureId)
    {
        if (!pixels.TryGetValue(fixtureId, out HashSet<ushort>? subset))
            pixels[fixtureId] = subset = [];
        return subset;
    }

    private sealed record BoxSelectContext(Dictionary<Guid, HashSet<ushort>> Pixels, List<Guid> Fixtures);
}
