namespace RalvoVo.Contracts.DevOps;

/// <summary>Request model for creating a DevOps bug work item.</summary>
public sealed class CreateWorkItemRequest
{
    /// <summary>Bug title / summary.</summary>
    public required string Title { get; set; }

    /// <summary>HTML description of the bug.</summary>
    public string? Description { get; set; }

    /// <summary>Work item type (default: Bug).</summary>
    public string Type { get; set; } = "Bug";

    /// <summary>Priority: 1=Critical, 2=High, 3=Medium, 4=Low.</summary>
    public int Priority { get; set; } = 2;

    /// <summary>Severity label (e.g., "3 - Medium").</summary>
    public string Severity { get; set; } = "3 - Medium";

    /// <summary>Optional parent Feature ID to link via Hierarchy-Reverse.</summary>
    public int? ParentFeatureId { get; set; }

    /// <summary>App version string for the FoundInBuild field.</summary>
    public string? FoundInBuild { get; set; }

    /// <summary>External reference URLs (screenshots, logs, feedback report URLs).</summary>
    public List<string> References { get; set; } = [];
}
