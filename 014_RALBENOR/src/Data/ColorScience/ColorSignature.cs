using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.ColorScience;

/// <summary>
/// Represents a unique combination of LED channel types available on a specific fixture.
/// Used as a key in the color mixing cache.
/// </summary>
public sealed class ColorSignature : IEquatable<ColorSignature>
{
    private readonly ImmutableSortedSet<ChannelType> _channels;
    private readonly int _hashCode;

    /// <summary>
    /// Initializes a new instance of the <see cref="ColorSignature"/> class.
    /// </summary>
    /// <param name="colorChannels">The color-related channel types.</param>
    public ColorSignature(IEnumerable<ChannelType> colorChannels)
    {
        // Sorting makes the order of channels irrelevant and drops duplicates, so Red+Green and
        // Green+Red form the same key.
        _channels = colorChannels.ToImmutableSortedSet();
        // Computed once because the set never changes; the sorted order gives equal sets equal
        // hashes.
        _hashCode = ComputeHashCode();
    }

    /// <summary>
    /// Gets the set of channel types forming this signature.
    /// </summary>
    public IReadOnlyCollection<ChannelType> Channels => _channels;

    /// <summary>
    /// Gets a value indicating whether this signature represents a basic RGB fixture.
    /// </summary>
    public bool IsRgb => _channels.Count == 3 && _channels.Contains(ChannelType.Red) &&
                         _channels.Contains(ChannelType.Green) && _channels.Contains(ChannelType.Blue);

    /// <summary>
    /// Gets a value indicating whether this signature represents a basic CMY fixture.
    /// </summary>
    public bool IsCmy => _channels.Count == 3 && _channels.Contains(ChannelType.Cyan) &&
                         _channels.Contains(ChannelType.Magenta) && _channels.Contains(ChannelType.Yellow);

    /// <summary>
    /// Gets a value indicating whether this fixture uses any extended color channels (White, Amber, UV, etc.).
    /// </summary>
    public bool HasExtendedColors => _channels.Count > 3;

    /// <summary>
    /// Returns a value indicating whether this signature contains any cyan, magenta, or yellow channels.
    /// </summary>
    public bool ContainsCmy => _channels.Contains(ChannelType.Cyan) ||
                               _channels.Contains(ChannelType.Magenta) ||
                               _channels.Contains(ChannelType.Yellow);

    /// <inheritdoc/>
    public bool Equals(ColorSignature? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // SetEquals compares contents, matching the hash built from the same sorted channels.
        return _channels.SetEquals(other._channels);
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as ColorSignature);

    /// <inheritdoc/>
    public override int GetHashCode() => _hashCode;

    private int ComputeHashCode()
    {
        var hash = new HashCode();
        foreach (var channel in _channels)
        {
            hash.Add(channel);
        }
        return hash.ToHashCode();
    }

    /// <inheritdoc/>
    public override string ToString() => string.Join("+", _channels.Select(c => c.ToString()));

    public static bool operator ==(ColorSignature? left, ColorSignature? right)
    {
        // Two nulls are equal; a null left side never calls Equals.
        if (left is null) return right is null;
        return left.Equals(right);
    }

    public static bool operator !=(ColorSignature? left, ColorSignature? right) => !(left == right);
}
