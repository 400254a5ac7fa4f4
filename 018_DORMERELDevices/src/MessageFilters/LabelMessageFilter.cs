/*
 * Narrows another filter's matches to the first bordered message whose byte at LabelOffset from
 * its start equals Label. Each rejected match starts a new border search in the rest of the
 * buffer, from the rejected message's end index onward. The search stops when a labelled message
 * is found or when the inner filter finds nothing.
 */
namespace DORMEREL.Devices.MessageFilters;

using CommunityToolkit.Diagnostics;

/// <summary>
/// Filters a message by a certain label
/// </summary>
public class LabelMessageFilter : IMessageFilter
{
    private readonly IMessageFilter borderFinder;

    /// <summary>
    /// Location byte to test.
    /// </summary>
    public int LabelOffset { get; }

    /// <summary>
    /// Value to look for.
    /// </summary>
    public byte Label { get; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="borderFinder"></param>
    /// <param name="labelOffset"></param>
    /// <param name="label"></param>
    public LabelMessageFilter(IMessageFilter borderFinder, int labelOffset, byte label)
    {
        Guard.IsNotNull(borderFinder, nameof(borderFinder));
        this.borderFinder = borderFinder;
        this.LabelOffset = labelOffset;
        this.Label = label;
    }

    /// <inheritdoc />
    public bool Equals(IMessageFilter x, IMessageFilter y)
    {
        var result = false;
        if (x is LabelMessageFilter xFilter && y is LabelMessageFilter yFilter)
        {
            // Two label filters are equal only when their inner filters, labels and offsets all
            // match; the hash code XORs the same three parts.
            if (xFilter.borderFinder.Equals(xFilter.borderFinder, yFilter.borderFinder) &&
                xFilter.Label == yFilter.Label &&
                xFilter.LabelOffset == yFilter.LabelOffset)
            {
                result = true;
            }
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
        return this.borderFinder.GetHashCode() ^ this.Label ^ this.LabelOffset;
    }

    /// <inheritdoc />
    public int GetHashCode(IMessageFilter obj)
    {
        Guard.IsNotNull(obj, nameof(obj));
        return obj.GetHashCode();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return $"{nameof(LabelMessageFilter)}: filter:{this.borderFinder}, label location: {this.LabelOffset}, label byte: 0x{this.Label:x2}";
    }

    /// <inheritdoc />
    public (int start, int end) FindMessage(byte[] data)
    {
        (int start, int end) = this.borderFinder.FindMessage(data);

        while (BothFound(start, end))
        {
            // The label byte must lie inside the match, at most at the end index itself.
            if (start + this.LabelOffset <= end && data[start + this.LabelOffset] == this.Label)
            {
                break;
            }

            // search next part of the packet.
            byte[] subset = data[end..];
            var (nStart, nEnd) = this.borderFinder.FindMessage(subset);
            if (!BothFound(nStart, nEnd))
            {
                // Failing to find another bordered message ends the loop with both indices -1.
                start = -1;
                end = -1;
            }
            else
            {
                // Slice indices are shifted by end back into data coordinates; for example, end 10
                // and a slice match at 2..8 give 12..18.
                start = end + nStart;
                end = end + nEnd;
            }
        }

        return (start, end);
    }

    private static bool BothFound(int start, int end)
    {
        return start != -1 && end != -1;
    }
}
