namespace RalvoVo.Contracts.DevOps;

/// <summary>Response model for a successfully created DevOps work item.</summary>
public sealed class CreateWorkItemResponse
{
    /// <summary>Azure DevOps work item ID.</summary>
    public required int WorkItemId { get; set; }

    /// <summary>URL to the work item in Azure DevOps.</summary>
    public required string Url { get; set; }
}
