using System.Diagnostics.CodeAnalysis;

namespace DORMEREL.Devices.MessageFilters.Rdm;

using DORMEREL.Devices.Data;

/// <summary>
/// Finds unique branch discovery responses.
/// </summary>
public sealed class DiscoveryUniqueBranchResponseFilter : IMessageFilter
{
    /// <summary>
    /// Response preamble of a unique branch discovery response.
    /// </summary>
    public static readonly byte[] ResponsePreambleBytes = DeviceUtils.BuildDataRaw(new byte[] { 0xfe }, 7, new byte[] { 0xaa });

    /// <summary>
    /// Length in bytes of of a Unique branch discovery response PPP Packet.
    /// </summary>
    public const int DiscoveryUniqueResponseLength = 24;

    /// <inheritdoc />
    public bool Equals(IMessageFilter x, IMessageFilter y)
    {
        var result = false;
        if (x is DiscoveryUniqueBranchResponseFilter && y is DiscoveryUniqueBranchResponseFilter)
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
    public override int GetHashCode()
    {
        return typeof(DiscoveryUniqueBranchResponseFilter).GetHashCode();
    }

    /// <inheritdoc />
    public int GetHashCode([DisallowNull] IMessageFilter obj)
    {
        return obj.GetHashCode();
    }

    /// <inheritdoc />
    public (int start, int end) FindMessage(byte[] data)
    {
        // Stays at the invalid pair when the data is too short or holds no preamble.
        var (start, end) = DeviceConstants.InvalidIndexes;
        if (data.Length >= DiscoveryUniqueResponseLength) // min length of a unique branch
        {
            // Preambles are only looked for where a full 24-byte response could still follow.
            var searchLength = data.Length - DiscoveryUniqueResponseLength;
            var rdmResponsePreamble = ResponsePreambleBytes;
            var index = DeviceUtils.FindDataStartIndex(data, searchLength, rdmResponsePreamble);
            if (index != -1)
            {
                // The end is start plus 24, one past the response's last byte.
                var endIndex = index + DiscoveryUniqueResponseLength;
                (start, end) = (index, endIndex);
            }
        }

        return (start, end);
    }
}
