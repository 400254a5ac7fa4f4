using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Mutations;

/// <summary>Field labels shown as row group headers in the edit review.</summary>
public sealed record ReviewLabels(ReviewText Program = null, ReviewText Fixture = null, ReviewText Attribute = null, ReviewText Before = null, ReviewText After = null);

/// <summary>Pending edit diff as in-memory review rows.</summary>
public sealed record EditChangeReview(IReadOnlyList<AttributeChange> Changes, IReadOnlyList<SetupChangeText> Setup = null)
{
    public IReadOnlyList<SetupChangeText> SetupChanges => Setup ?? [];
    public bool IsExit { get; init; } = true;
    /// <summary>
    /// Counts distinct program ids, so several changes to one program count once; for example,
    /// three changes across two programs give 2.
    /// </summary>
    public int ProgramCount => Changes.Select(a => a.ProgramId).Distinct().Count();
    public int ChangeCount => Changes.Count;
    /// <summary>
    /// Rows cover attribute and setup changes; a null Setup adds zero.
    /// </summary>
    public int RowCount => Changes.Count + SetupChanges.Count;
}
