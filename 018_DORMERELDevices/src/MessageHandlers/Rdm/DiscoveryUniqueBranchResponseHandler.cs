using System.Diagnostics.CodeAnalysis;
using DORMEREL.Devices.Data;
using DORMEREL.Devices.MessageFilters.Rdm;
using RALBENOR.Data.Logger;

namespace DORMEREL.Devices.MessageHandlers.Rdm;

using DORMEREL.Devices.Data.Rdm;

/// <summary>
/// Handles the Unique Branch discovery response
/// </summary>
public class DiscoveryUniqueBranchResponseHandler : MessageDeviceHandler<UniqueBranchDescription>
{
    /// <inheritdoc />
    public DiscoveryUniqueBranchResponseHandler() : base(new DiscoveryUniqueBranchResponseFilter())
    {
    }

    /// <inheritdoc />
    public override void HandleMessage(byte[] message)
    {
        // A reply counts as found only when both indices differ from the invalid pair.
        var (startLocation, endLocation) = Filter.FindMessage(message);

        if (startLocation != DeviceConstants.InvalidIndexes.start && endLocation != DeviceConstants.InvalidIndexes.end)
        {
            // Subtract the offset of the Preamble bytes to get the length of the remaining bytes.
            int rawLength = DiscoveryUniqueBranchResponseFilter.DiscoveryUniqueResponseLength - DiscoveryUniqueBranchResponseFilter.ResponsePreambleBytes.Length;
            byte[] raw = new byte[rawLength];
            // The copy starts just past the preamble, so the preamble is never part of the decoded
            // bytes.
            int srcIndex = startLocation + DiscoveryUniqueBranchResponseFilter.ResponsePreambleBytes.Length;
            Array.Copy(message, srcIndex, raw, 0, rawLength);
            // Twelve raw bytes give six decoded bytes, each being the AND of one adjacent pair.
            byte[] processed = new byte[6];
            for (int i = 0; i < processed.Length; i++)
            {
                // compensate for every other byte being 0
                var rawIndex = i * 2;
                var byte1 = raw[rawIndex];
                var byte2 = raw[rawIndex + 1];
                // For example 0xAB and 0xFF give 0xAB; a zero in either byte of the pair gives
                // zero.
                int andByte = byte1 & byte2;
                processed[i] = Convert.ToByte(andByte);
            }

            // Create a UBD
            UniqueBranchDescription ubd = new UniqueBranchDescription(processed);

            this.OnNewMessageArrived(ubd);
        }
    }
}

/// <summary>
/// Decodes an empty packet.
/// </summary>
public sealed class DmxUsbProDiscoveryUniqueBranchEmptyResponseHandler : MessageDeviceHandler<UniqueBranchDescription>
{
    /// <inheritdoc />
    public DmxUsbProDiscoveryUniqueBranchEmptyResponseHandler(IDeviceFabric deviceFabric) : base(deviceFabric.CreateDmxUsbProLabelFilter(DmxUsbProConstants.UniqueBranch))
    {
    }

    /// <inheritdoc />
    public override void HandleMessage(byte[] message)
    {
        var log = SerilogLogger.Instance;
        log.LogDeviceInterop("DmxUsbProDiscoveryUniqueBranchEmptyResponseHandler", message);
        var rdmResponsePreamble = DiscoveryUniqueBranchResponseFilter.ResponsePreambleBytes;
        // The search stops one preamble length before the end, so a match is always a complete
        // preamble.
        int searchLength = message.Length - rdmResponsePreamble.Length;
        var index = DeviceUtils.FindDataStartIndex(message, searchLength, rdmResponsePreamble);

        // Only a packet with no preamble at all reports the empty branch; when a preamble is found
        // nothing is raised.
        if (index == -1)
        {
            this.OnNewMessageArrived(DeviceConstants.EmptyBranch);
            log.LogDeviceInterop("Unable to find UBD", message);
        }
    }
}

/// <summary>
/// Decodes unique branch responses.
/// </summary>
public sealed class DmxUsbProDiscoveryUniqueBranchResponseHandler : MessageDeviceHandler<UniqueBranchDescription>
{
    private readonly DmxUsbProDiscoveryUniqueBranchEmptyResponseHandler emptyHandler;
    private readonly DiscoveryUniqueBranchResponseHandler delegateHandler;

    /// <inheritdoc />
    public DmxUsbProDiscoveryUniqueBranchResponseHandler(IDeviceFabric deviceFabric) : base(deviceFabric.CreateDmxUsbProLabelFilter(DmxUsbProConstants.UniqueBranch))
    {
        this.emptyHandler = new DmxUsbProDiscoveryUniqueBranchEmptyResponseHandler(deviceFabric);
        this.delegateHandler = new DiscoveryUniqueBranchResponseHandler();
    }

    /// <inheritdoc />
    public override void HandleMessage(byte[] message)
    {
        // The full unique branch decoder runs first; the empty-branch check runs only when it
        // yields nothing. Each inner handler is reset first, so a result of an earlier message is
        // not forwarded again.
        this.delegateHandler.Reset();
        this.delegateHandler.HandleMessage(message);
        if (this.delegateHandler.MessageReady)
        {
            this.HandleMessage(this.delegateHandler);
        }
        else
        {
            this.emptyHandler.Reset();
            this.emptyHandler.HandleMessage(message);
            if (this.emptyHandler.MessageReady)
            {
                this.HandleMessage(this.emptyHandler);
            }
        }
    }

    /// <summary>
    /// Forwards whichever inner handler produced a result, so subscribers see a single event either
    /// way.
    /// </summary>
    private void HandleMessage(IMessageDeviceHandler<UniqueBranchDescription> handler)
    {
        var ubd = handler.GetLastMessage();
        this.OnNewMessageArrived(ubd);
    }
}
