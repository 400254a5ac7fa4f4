namespace RalvoVo.Contracts.Common;

/// <summary>Represents a single breadcrumb entry in an interaction trail.</summary>
public sealed class BreadcrumbEntry
{
    /// <summary>Category of the interaction (e.g., PageLoad, Navigation, ApiCall, DataLoad).</summary>
    public required string Category { get; set; }

    /// <summary>Optional additional detail about the interaction.</summary>
    public string? Detail { get; set; }

    /// <summary>Milliseconds elapsed since the first breadcrumb in the trail.</summary>
    public double RelativeMs { get; set; }

    /// <summary>Specific operation performed (e.g., page name, API endpoint, load method).</summary>
    public required string Operation { get; set; }
}
