using System.Diagnostics.CodeAnalysis;

namespace DORMEREL.Devices.MessageFilters;

using CommunityToolkit.Diagnostics;

/// <summary>
/// Width Bordered Message Extractor base class.
/// </summary>
public class BorderMessageFilter : IMessageFilter
{
    private readonly byte startByte;
    private readonly byte endByte;
    /// <summary>
    /// Zero means there is no length byte, and the end marker is searched for right from the start
    /// byte.
    /// </summary>
    private readonly int lengthByte;

    /// <summary>
    /// Constructs the class
    /// </summary>
    /// <param name="start"></param>
    /// <param name="end"></param>
    public BorderMessageFilter(byte start, byte end)
    {
        this.startByte = start;
        this.endByte = end;
    }

    /// <summary>
    /// Constructs the class.
    /// </summary>
    /// <param name="start"></param>
    /// <param name="end"></param>
    /// <param name="lengthOffset">The relative offset from <paramref name="start"/> to the length byte.</param>
    public BorderMessageFilter(byte start, byte end, uint lengthOffset)
    {
        this.startByte = start;
        this.endByte = end;
        this.lengthByte = Convert.ToInt32(lengthOffset);
    }

    /// <inheritdoc />
    public virtual bool Equals(IMessageFilter x, IMessageFilter y)
    {
        bool result = false;
        if (x is BorderMessageFilter xFilter && y is BorderMessageFilter yFilter)
        {
            if (xFilter.startByte == yFilter.startByte && xFilter.endByte == yFilter.endByte && xFilter.lengthByte == yFilter.lengthByte)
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
        // Filters equal under Equals share start, end and length values, so they always share this
        // hash.
        return this.startByte ^ this.endByte ^ this.lengthByte;
    }

    /// <inheritdoc />
    public virtual (int start, int end) FindMessage(byte[] data)
    {
        Guard.IsNotNull(data, nameof(data));

        var startIndex = Array.IndexOf(data, this.startByte);
        var endIndex = -1;
        if (startIndex != -1)
        {
            // With a length byte the end search skips ahead by that byte's value, so an end-byte
            // value inside the data is not taken for the terminator.
            var searchStart = this.lengthByte == 0 || (data.Length - startIndex - this.lengthByte <= 0) ? // if count is past the end of the message or size is unspecified.
                startIndex :
                startIndex + data[startIndex + this.lengthByte];

            // IndexOf accepts a start equal to the array length and returns -1, but a larger start
            // would throw.
            if (data.Length >= searchStart)
            {
                endIndex = Array.IndexOf(data, this.endByte, searchStart);
            }

            // A start byte without a matching end byte is reported as not found at all.
            if (endIndex == -1)
            {
                startIndex = -1;
                endIndex = -1;
            }
        }

        return (startIndex, endIndex);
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
        return $"{GetType().Name}: StartByte = 0x{this.startByte:x2}, EndByte = 0x{this.endByte:x2}, LengthByte = 0x{this.lengthByte:x2}";
    }
}
