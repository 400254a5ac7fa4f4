/*
 * Discovers ArtNet nodes by sending ArtPoll and turning each ArtPollReply into device evidence.
 * The constructor subscribes the handler to PollReply packets on the shared receiver, and the
 * subscription stays in place until Dispose. SendArtPoll sends either to the configured scan
 * address or to the broadcast address of every non-localhost interface. The handler parses each
 * reply into an OutputConfig and submits it to ScanRegistry only while that property is set, which
 * StopScan clears.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using ArtNet.IO;
using ArtNet.Packets;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Utils;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Output.ArtNetSend;
using RALBENOR.Output.DeviceRegistry;
using RALBENOR.Output.Network;

namespace RALBENOR.Output.ArtNetScan;

public sealed class ArtNetScanService : IDisposable
{
    private readonly IArtNetReceiver _receiver;
    private readonly IArtNetSender _sender;
    private readonly IDisposable _subscription;
    private volatile bool _disposed;
    public IRalbenorLogger? RalbenorLogger { get; set; }

    /// <summary>
    /// When set, ArtPollReply packets are forwarded as
    /// RALBENOR.Data.Models.Devices.DeviceEvidence (DiscoverySource.ArtNet) to the registry.
    /// Cleared by <see cref="StopScan"/>.
    /// </summary>
    public IDeviceRegistry? ScanRegistry { get; set; }

    public ArtNetScanService(IArtNetReceiver receiver, IArtNetSender sender)
    {
        _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
        _sender = sender ?? throw new ArgumentNullException(nameof(sender));

        // Replies arrive from construction onward whether or not a registry is set; without one
        // they are only parsed and logged.
        _subscription = _receiver.Subscribe(
            ArtNetOpCodeFlags.PollReply,
            sourceFilter: null,
            handler: HandlePacket);
    }

    public void StartScan()
    {
    }

    public void SendArtPoll()
    {
        if (_disposed) return;

        // The same poll bytes are reused for every destination in this call.
        var buf = new ArtPollPacket().ToArray();

        // With a scan address set, the poll goes to that address only.
        if (NetworkConstants.ScanAddress is { } scanAddress)
        {
            // This path has no try block, so a malformed scan address makes IPAddress.Parse throw
            // to the caller.
            _sender.SendBroadcast(buf, IPAddress.Parse(scanAddress));
            return;
        }

        foreach (var networkInterface in NetworkUtils.GetNetworkInterfaces())
        {
            if (networkInterface.IpAddress == NetworkUtils.LOCALHOST)
            {
                RalbenorLogger?.LogDebug("🟡 ArtNetScanService 'SendArtPoll':\nNetworkInterface is localhost. Skipping...");
                continue;
            }

            RalbenorLogger?.LogDebug($"🟢 ArtNetScanService 'SendArtPoll':\nSetting Broadcast Address: {networkInterface.Broadcast}");

            // A failure on one interface is logged at info level and the loop continues, so the
            // remaining interfaces still get polled.
            try
            {
                _sender.SendBroadcast(buf, IPAddress.Parse(networkInterface.Broadcast));
            }
            catch (Exception ex)
            {
                RalbenorLogger?.LogInfo($"⚠️ ArtNetScanService 'SendArtPoll' on Interface {networkInterface.Broadcast}\nException: {ex}");
                continue;
            }
        }
    }

    public void StopScan()
    {
        ScanRegistry = null;
    }

    private void HandlePacket(in ArtNetPacketRef packet)
    {
        try
        {
            // The parsing below assumes a PollReply layout, so any other opcode is turned away
            // here.
            if (packet.OpCode != ArtNetOpCodeFlags.PollReply)
                return;

            // The packet view is only valid during this call, so the raw bytes are copied into a
            // receive-data object before the parser reads them.
            var data = new ArtNetRecieveData
            {
                DataLength = packet.Raw.Length
            };
            packet.Raw.CopyTo(data.buffer.AsSpan(0, packet.Raw.Length));

            var pollReply = new ArtPollReplyPacket(data);

            // A reply whose reported node IP starts with 242 is dropped before any config is
            // built.
            if (pollReply.IpAddress.Length > 0 && pollReply.IpAddress[0] == 242)
            {
                RalbenorLogger?.LogDebug(
                    $"⚠️ ArtNetScanService 'HandlePacket': Ignoring node with address 242.x.x.x. The TauLink(3) transmits this IP. Node: {string.Join(".", pollReply.IpAddress)} - IpAddress: {packet.Source} - ShortName: {pollReply.ShortName}");
                return;
            }


            // Every '#' and digit is removed, e.g. "Node #12" becomes "Node " with its trailing
            // space kept. The result is used as both Name and DeviceName.
            var shortName = Regex.Replace(pollReply.ShortName, @"[#\d]", string.Empty,
                RegexOptions.Compiled);
            var portCount = pollReply.PortCount;

            var config = new OutputConfig
            {
                Name = shortName,
                Address = string.Join(".", pollReply.IpAddress),
                MacAddress = string.Join(":", pollReply.MacAddress),
                Type = DeviceType.ArtNet,
                Method = OutputMethod.Ethernet,
                DeviceName = shortName,
                IsConfigurable = true,
                UniverseCount = Convert.ToUInt16(portCount)
            };

            // Each reported port adds one output universe. A value outside the ushort range makes
            // Convert.ToUInt16 throw, and the outer catch logs it, so no evidence is submitted for
            // that reply.
            for (var port = 0; port < portCount; port++)
            {
                var outputUniverse = Convert.ToUInt16(pollReply.UniverseAddress(true, port));
                config.OutputUniverseNumbers.Add(outputUniverse);
            }

            var universes = string.Join(", ", config.OutputUniverseNumbers);

            RalbenorLogger?.LogDebug(
                $"🟢 ArtNetScanService 'HandlePacket':\nFound Device: {pollReply.ShortName}\nMAC: {config.MacAddress}\nAddress: {config.Address}\nPorts: {portCount}\nOutputs: {universes}");

            // The property is read once into a local, so a concurrent StopScan cannot clear it
            // between the null check and the call.
            var registry = ScanRegistry;
            registry?.SubmitEvidence(EvidenceAdapters.FromOutputConfig(config, Data.Models.Devices.DiscoverySource.ArtNet));
        }
        catch (Exception ex)
        {
            // Parse and conversion failures are logged through this service's logger and do not
            // propagate to the receive thread.
            RalbenorLogger?.LogException(ex);
        }
    }

    public void Dispose()
    {
        // The flag makes Dispose idempotent and makes later SendArtPoll calls return at once.
        // Disposing the subscription removes the handler from the receiver.
        if (_disposed) return;
        _disposed = true;
        _subscription.Dispose();
    }
}
