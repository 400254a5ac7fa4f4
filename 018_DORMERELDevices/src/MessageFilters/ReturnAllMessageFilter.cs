/*
 * Treats the whole buffer as one message: FindMessage returns 0 and data.Length, so a 12-byte
 * buffer gives (0, 12). Every instance equals every other.
 */
using System.Diagnostics.CodeAnalysis;

namespace DORMEREL.Devices.MessageFilters;

using CommunityToolkit.Diagnostics;

/// <summary>
/// Filter that simple returns the entire data passed in.
/// </summary>
public sealed class ReturnAllMessageFilter : IMessageFilter
{
    /// <inheritdoc />
    public bool Equals(IMessageFilter x, IMessageFilter y)
    {
        var result = false;
        if (x is ReturnAllMessageFilter && y is ReturnAllMessageFilter)
        {
            result = true;
        }

        return result;
    }

    /// <inheritdoc />
    public bool Equals(IMessageFilter other)
    {
        return this.Equals(this, other);
    }

    /// <inheritdoc />
    public (int start, int end) FindMessage(byte[] data)
    {
        Guard.IsNotNull(data, nameof(data));
        return (0, data.Length);
    }

    /// <inheritdoc />
    public int GetHashCode([DisallowNull] IMessageFilter obj)
    {
        // A null filter hashes to 0 instead of throwing.
        if (obj == null)
        {
            return 0;
        }
        return obj.GetHashCode();
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The hash comes from the fixed type name, so all instances share it.
        return this.ToString().GetHashCode();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return nameof(ReturnAllMessageFilter);
    }
}
