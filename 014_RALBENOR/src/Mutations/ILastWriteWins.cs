namespace RALBENOR.Mutations;

// A last-write-wins mutation supplies the key it overwrites. The log compacts repeats
// by this key - no reflection, no positional encoding
public interface ILastWriteWins : IShowMutation
{
    /// <summary>
    /// Two mutations with equal WriteKey values overwrite each other in the log, so the key needs
    /// value equality.
    /// </summary>
    object WriteKey { get; }
}
