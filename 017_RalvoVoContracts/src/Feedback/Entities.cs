/*
 * Enums for feedback categories and statuses; an unset FeedbackStatus is New, value 0.
 */
namespace RalvoVo.Contracts.Feedback;

public enum FeedbackCategory
{
    Bug,
    FeatureRequest,
    General,
}

public enum FeedbackStatus
{
    New,
    Triaged,
    Resolved,
}
