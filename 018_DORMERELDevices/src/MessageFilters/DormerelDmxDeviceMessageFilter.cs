/*
 * Locates one complete DmxUsbPro packet in a buffer. The base border search returns the first
 * start code and the first end code after it. The packet's own expected end offset then decides
 * whether that end code closes the packet; if it does not, the search resumes at the rejected end
 * code. All instances compare equal and share one hash code.
 */
using System.Diagnostics.CodeAnalysis;

namespace DORMEREL.Devices.MessageFilters;

using CommunityToolkit.Diagnostics;
using DORMEREL.Devices.Data;

/// <summary>
/// A <see cref="BorderMessageFilter"/> for UsbPro packets.
/// </summary>
public sealed class DormerelDmxDeviceMessageFilter : BorderMessageFilter
{
    /// <inheritdoc />
    public DormerelDmxDeviceMessageFilter() : base(DmxUsbProConstants.DMX_START_CODE, DmxUsbProConstants.DMX_END_CODE)
    {
    }

    /// <inheritdoc />
    public override bool Equals(IMessageFilter x, IMessageFilter y)
    {
        if (x is DormerelDmxDeviceMessageFilter)
        {
            return y is DormerelDmxDeviceMessageFilter;
        }

        return false;
    }

    /// <inheritdoc />
    public override (int start, int end) FindMessage(byte[] data)
    {
        Guard.IsNotNull(data, nameof(data));
        var (startIndex, endIndex) = base.FindMessage(data);

        while (startIndex != -1 && endIndex != -1)
        {
            byte[] tad = data[startIndex..];
            try
            {
                var pktEnd = DORMEREL.Devices.Data.DmxUsbProUtils.GetExpectedEndOfPacketOffset(tad);
                // The expected end is accepted if it lands on the found end code or on any end
                // code inside the slice. For example, start 5 and expected offset 20 give end 25,
                // even when an end code also sits at 12.
                if (pktEnd != -1)
                {
                    if (pktEnd + startIndex == endIndex || (pktEnd < tad.Length && tad[pktEnd] == DmxUsbProConstants.DMX_END_CODE))
                    {
                        endIndex = pktEnd + startIndex;
                        break;
                    }
                }

                tad = data[endIndex..];
                var (borderStart, borderEnd) = base.FindMessage(tad);
                if (borderStart == -1)
                {
                    startIndex = -1;
                }
                else
                {
                    startIndex = endIndex + borderStart;
                }

                if (borderEnd == -1)
                {
                    endIndex = -1;
                }
                else
                {
                    // data.Length minus tad.Length equals the old endIndex, so this maps the slice
                    // index back into data.
                    endIndex = data.Length - tad.Length + borderEnd;
                }
            }
            catch
            {
                // Any exception in the loop ends the search with no match.
                startIndex = -1;
                endIndex = -1;
            }
        }

        return (startIndex, endIndex);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return 1;
    }
}
