namespace RALBENOR.GDTF.Models.DmxModes;

/// <summary>
/// Represents a GDTF DMXMode element describing channel usage.
/// </summary>
public sealed record DmxMode
{
    /// <summary>Gets the name of the DMX mode.</summary>
    public required string Name { get; init; }

    /// <summary>Gets the description of the DMX mode.</summary>
    public string? Description { get; init; }

    /// <summary>Gets the geometry element this mode applies to.</summary>
    public required string Geometry { get; init; }

    /// <summary>Gets the DMX channel assignments.</summary>
    public IReadOnlyList<DmxChannel> DmxChannels { get; init; } = [];

    /// <summary>Gets the channel relations.</summary>
    public IReadOnlyList<Relation> Relations { get; init; } = [];

    /// <summary>Gets the macros defined in this mode.</summary>
    public IReadOnlyList<Macro> Macros { get; init; } = [];

    /// <summary>Gets the total number of DMX channels (attributes) used by this mode.</summary>
    public int ChannelCount => DmxChannels.Sum(ch => ch.Offset.Count);

    /// <summary>Gets the DMX channel at the specified offset, or null.</summary>
    /// <param name="offset">The DMX channel offset to look for.</param>
    public DmxChannel? GetChannelByOffset(int offset)
        => DmxChannels.FirstOrDefault(ch => ch.Offset.Contains(offset));

    /// <summary>
    /// Returns all ChannelFunctions that participate in mode-dependent logic.
    /// These are child functions whose ModeMaster/ModeFrom/ModeTo
    /// depend on a master channel's value.
    /// </summary>
    public IEnumerable<ChannelFunction> GetModeDependentFunctions()
        => DmxChannels.SelectMany(ch => ch.GetAllFunctions())
                      .Where(f => f.HasModeDependency);

    /// <summary>
    /// Builds a dependency graph: for each master channel, which follower functions depend on it.
    /// </summary>
    public Dictionary<string, List<ChannelFunction>> BuildDependencyGraph()
    {
        // Keys are ModeMaster strings exactly as written, so two spellings of one master give two
        // separate entries.
        var graph = new Dictionary<string, List<ChannelFunction>>();
        foreach (var func in GetModeDependentFunctions())
        {
            // A function can report a mode dependency and still have no master name; skipping it
            // keeps null out of the keys.
            if (func.ModeMaster == null) continue;
            // Each list is created on the first follower seen for its master, so no master ever
            // maps to an empty list.
            if (!graph.TryGetValue(func.ModeMaster, out var followers))
            {
                followers = [];
                graph[func.ModeMaster] = followers;
            }
            // Followers keep channel order, then function order within each channel, so the first
            // matching follower comes first.
            followers.Add(func);
        }
        // The graph is rebuilt on every call and the caller owns the result; changing it has no
        // effect on this mode.
        return graph;
    }

    /// <summary>
    /// Finds the channel whose initial function starts with the given name
    /// or whose geometry equals it.
    /// </summary>
    public DmxChannel? FindChannelByName(string name)
        => DmxChannels.FirstOrDefault(ch =>
            (ch.InitialFunction?.StartsWith(name, StringComparison.Ordinal) == true) ||
            ch.Geometry == name);
}
