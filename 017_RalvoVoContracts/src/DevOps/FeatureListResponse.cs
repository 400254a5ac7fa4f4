namespace RalvoVo.Contracts.DevOps;

/// <summary>Response model for listing Feature-type work items.</summary>
public sealed class FeatureListResponse
{
    /// <summary>Features returned from the query.</summary>
    public List<FeatureArea> Features { get; set; } = [];
}

/// <summary>A Feature-type work item reference.</summary>
public sealed class FeatureArea
{
    /// <summary>Azure DevOps work item ID.</summary>
    public required int Id { get; set; }

    /// <summary>Feature title.</summary>
    public required string Name { get; set; }
}
