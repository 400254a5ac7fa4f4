namespace RALBENOR.Mutations;

// Views default to the request's user-tree path (WorkingButNotCommitted), operations defaults to the
// committed-show audit tree.
public enum ShowTree
{
    /// <summary>
    /// The user's working tree, which is not committed yet.
    /// </summary>
    Working,
    /// <summary>
    /// The committed show.
    /// </summary>
    Committed,
    /// <summary>
    /// The baseline of live output.
    /// </summary>
    LiveBaseline,
}
