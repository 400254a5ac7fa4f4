namespace RalvoVo.Contracts.Feedback;

/// <summary>Response model for a submitted feedback report.</summary>
public sealed class FeedbackResponse
{
    /// <summary>Identifier of the stored feedback report.</summary>
    public required Guid Id { get; set; }

    /// <summary>Status of the feedback report.</summary>
    public required string Status { get; set; }
}
