namespace RALBENOR.Mutations;

/// <summary>
/// Declarative source for <i>some setup mutation happened outside the main window</i> - a wizard
/// run. The mutation record itself is the record of what happened. The editor renders this as a
/// fallback only for wizard steps that pre-date per-step change
/// describers; nothing else uses it.
/// </summary>
/// <param name="ResourceKey">The resource key <c>_Setup_[MutationText]</c> the description renders as.</param>
/// <param name="Args">Subject parameters, each a resource-key suffix rendered the same way.</param>
public sealed record SetupChangeText(string ResourceKey, IReadOnlyList<string> Args)
{
    /// <inheritdoc/>
    public bool Equals(SetupChangeText? other)
    {
        // Records compare lists by reference by default, so two descriptions built from separate
        // but equal argument lists would differ without this element-wise comparison.
        return other is not null
            && this.ResourceKey == other.ResourceKey
            && this.Args.SequenceEqual(other.Args);
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Folds each argument into the key's hash in order, so equal sequences hash alike and a
        // reordered argument list usually hashes differently, matching Equals.
        return this.Args.Aggregate(
            this.ResourceKey.GetHashCode(StringComparison.Ordinal),
            (hash, arg) => HashCode.Combine(hash, arg));
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return $"{this.ResourceKey}({string.Join(", ", this.Args)})";
    }
}
