using RalvoVo.Contracts.Common;

namespace RalvoVo.Contracts.Feedback;

/// <summary>Request model for submitting user feedback with optional diagnostics.</summary>
public sealed class FeedbackRequest
{
    /// <summary>Free-text description of the issue or suggestion.</summary>
    public required string Description { get; set; }

    /// <summary>Category of the feedback (Bug, FeatureRequest, General).</summary>
    public FeedbackCategory Category { get; set; }

    /// <summary>Whether the user consents to being contacted for follow-up.</summary>
    public bool ContactConsent { get; set; }

    /// <summary>Optional email address for follow-up contact.</summary>
    public string? ContactEmail { get; set; }

    /// <summary>Application version string.</summary>
    public required string AppVersion { get; set; }

    /// <summary>Operating system identifier.</summary>
    public required string Os { get; set; }

    /// <summary>Anonymous per-install instance ID for duplicate detection.</summary>
    public required string InstanceId { get; set; }

    /// <summary>Optional client-side submission timestamp.</summary>
    public DateTimeOffset? SubmittedAt { get; set; }

    /// <summary>Recent interaction breadcrumb trail for debugging context.</summary>
    public List<BreadcrumbEntry>? Breadcrumbs { get; set; }
}
