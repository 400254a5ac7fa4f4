/*
 * Status and source enums for fixtures, jobs and prompts. Each member's number follows declaration
 * order, so reordering members changes their numeric values.
 */
namespace RalvoVo.Contracts.Fixtures;

public enum FixtureStatus
{
    Draft,
    Validated,
    Published,
}

public enum JobStatus
{
    Queued,
    Processing,
    Completed,
    Failed,
    Duplicate,
    SimilarFound,
    NeedsTriage,
    Rejected,
}

public enum PromptStatus
{
    Draft,
    Active,
    Archived,
}

public enum SourceType
{
    PdfExtraction,
    GdtfUpload,
    Manual,
}
