/*
 * Drives the output stack against USB widgets served by WidgetStandIn on loopback, and checks the
 * stack's message-level parts. The FTD2XX_STANDIN environment variable maps each serial to a
 * widget's port. OutputDeviceClassificator builds a device from an OutputConfig whose Address
 * carries that serial. ReleaseAsync disposes the connection held in DeviceContainer before the
 * next test. The variable is process-wide, and these tests sit in a named xUnit collection whose
 * tests run one after another. The other classes cover frame filters, RDM serializers and
 * handlers, show headers, log names, the output transform, firmware layout and footswitch actions.
 */
using DmxUsbWidget;
using DORMEREL.Devices.Data;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Merge;
using RALBENOR.Output;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.ProManaged;
using RALBENOR.Output.ProManaged.DinPixie;
using RALBENOR.Data.Enums;
using RALBENOR.Output.ProManaged.FirmwareConverters;
using RALBENOR.Output.Transform;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>
/// USB DMX widget through the program's own FTDI path (classificator → hub → device container →
/// Ftd2xxNetDevice → FTD2XX_NET stand-in → widget stand-in on 127.0.0.1).
/// </summary>
[Collection(nameof(DevicesTests))]
public sealed class DevicesTests : IDisposable
{
    // FTDI configs keep a 7-character location prefix in front of the serial (OutputHub strips it).
    private const string Serial = "EN055123";
    /// <summary>
    /// The third argument is the firmware number the widget reports; the parameters test reads it
    /// back as 0x0144.
    /// </summary>
    private readonly WidgetStandIn _widget = new(0x01020304, 1, 0x0144);

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own widget and port. The
    /// serial is pointed at that widget before any device is created.
    /// </summary>
    public DevicesTests()
    {
        _widget.Start();
        // The value has the form serial@host:port. Several mappings are joined with ';', as in the
        // two-widget test.
        Environment.SetEnvironmentVariable("FTD2XX_STANDIN", $"{Serial}@127.0.0.1:{_widget.Port}");
    }

    public void Dispose() => _widget.Dispose();

    private static readonly OutputConfig WidgetConfig =
        new() { Address = "LUSB-01" + Serial, Type = DeviceType.DMX_USB_PRO, DeviceName = "DMX USB PRO", Method = OutputMethod.Usb };

    /// <summary>
    /// Builds a new device object on each call through the shared OutputHub. The cast throws if the
    /// classificator returns something that is not an IDmxUsbDevice.
    /// </summary>
    private static IDmxUsbDevice CreateWidget() =>
        (IDmxUsbDevice)new OutputDeviceClassificator().CreateProManagedDevice(OutputFabric.Instance.OutputHub, WidgetConfig);

    /// <summary>
    /// A device's read pump is stopped and its FTDI handle closed before the next test opens
    /// another one.
    /// </summary>
    private static ValueTask ReleaseAsync(OutputConfig config) =>
        DeviceContainer.Instance.GetConnectedDevice(
            OutputFabric.Instance.OutputHub.CreateDeviceEndpointDescription(config), RALBENOR.Data.Logger.SerilogLogger.Instance).DisposeAsync();

    [Fact]
    public async Task UsbWidget_ParametersRoundTrip_AndDmxFrameReachesTheWidget()
    {
        var device = CreateWidget();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // The three timing values written here must come back unchanged from the widget.
        await device.SetParametersForPort1Async(new DmxUsbProSetParamsType { BreakTime = 12, MaBTime = 3, RefreshRate = 30 }, timeout.Token);
        var read = await device.GetParametersForPort1Async(timeout.Token);
        Assert.Equal((12, 3, 30), (read.BreakTime, read.MaBTime, read.RefreshRate));
        // The firmware number arrives as two bytes. Because << binds tighter than |, this reads
        // LSB | (MSB << 8), so 0x0144 needs MSB 0x01 and LSB 0x44.
        Assert.Equal(0x0144, read.Firmware.FirmwareLSB | read.Firmware.FirmwareMSB << 8);

        var dmx = new byte[512];
        // Setting the first and the last channel lets the check see both ends of the frame.
        dmx[0] = 255;
        dmx[511] = 7;
        await ((IProManagedDevice)device).SendDmxAsync(dmx, timeout.Token);
        // Delivery to the widget is asynchronous. WaitUntil polls every 20 ms, and after ten
        // seconds the token ends the wait with an exception.
        await WaitUntil(() => _widget.DmxFrameCount > 0, timeout.Token);
        // Label 6 carries the start code (0) and then the channels.
        Assert.Equal(513, _widget.LastDmx.Length);
        // The start code comes first, so channel 1 sits at index 1 and channel 512 at index 512.
        Assert.Equal((0, 255, 7), (_widget.LastDmx[0], _widget.LastDmx[1], _widget.LastDmx[512]));
        await ReleaseAsync(WidgetConfig);
    }

    [Fact]
    public async Task UsbWidget_RefusesAFrameShorterThanTheDmxMinimum()
    {
        var device = (IProManagedDevice)CreateWidget();
        // SendDmxAsync returns a ValueTask, and AsTask turns it into the Task that ThrowsAsync
        // expects.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => device.SendDmxAsync(new byte[10], CancellationToken.None).AsTask());
    }

    [Fact]
    public async Task DinPixie2_ParametersWrittenAreReadBack()
    {
        // This second widget runs on its own port. The environment variable is overwritten so that
        // the pixie serial resolves to it.
        using var pixie = new WidgetStandIn(0x0A0B0C0D, PixieDriver.DinPixie2HardwareVersion, 0x0203);
        pixie.Start();
        const string pixieSerial = "EN077001";
        Environment.SetEnvironmentVariable("FTD2XX_STANDIN", $"{pixieSerial}@127.0.0.1:{pixie.Port}");
        var config = new OutputConfig { Address = "LUSB-02" + pixieSerial, Type = DeviceType.PixelUsbLedDriver, DeviceName = "DinPixie", Method = OutputMethod.Usb };
        var driver = (IPixieDriver)new OutputDeviceClassificator().CreateProManagedDevice(OutputFabric.Instance.OutputHub, config);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // Hardware version 0x32 switches the driver to the full DinPixie 2 parameter layout.
        Assert.Equal(PixieDriver.DinPixie2HardwareVersion, await driver.QueryHardwareVersionAsync(timeout.Token));
        // Fields are changed both in CommonParameters and at the top level, so the round trip
        // covers both parts.
        var wanted = driver.DefaultParameters;
        wanted.CommonParameters.OutputPixelOrder = PixelOrderingType.GRB;
        wanted.CommonParameters.Dmx1StartAddress = 9;
        wanted.CommonParameters.DmxPixelCountForOutput2 = 170;
        wanted.CustomProtocolEnabled = (byte)NoYesType.Yes;
        wanted.CustomResetTime = 80000;

        // SetParametersAsync returns the parameters and firmware number as read back after the
        // write. The driver also keeps that result as CurrentParameters.
        var read = await driver.SetParametersAsync(wanted, timeout.Token);

        Assert.Equal(wanted, read.Parameters);
        Assert.Equal(0x0203, read.Firmware.FirmwareLSB | read.Firmware.FirmwareMSB << 8);
        Assert.Equal(read, driver.CurrentParameters);
        await ReleaseAsync(config);
    }

    [Fact]
    public async Task Mk2StandaloneShow_WrittenShowIsReadBack()
    {
        using var mk2 = new WidgetStandIn(0x0E0F1011, 2, 0x0210);
        mk2.Start();
        const string mk2Serial = "EN099002";
        Environment.SetEnvironmentVariable("FTD2XX_STANDIN", $"{mk2Serial}@127.0.0.1:{mk2.Port}");
        var config = new OutputConfig { Address = "LUSB-03" + mk2Serial, Type = DeviceType.DMX_USB_PRO_MK2, DeviceName = "DMX USB PRO MK2", Method = OutputMethod.Usb };
        var device = (IDmxUsbProMk2Device)new OutputDeviceClassificator().CreateProManagedDevice(OutputFabric.Instance.OutputHub, config);
        // Builds three frames 40 ms apart starting at the Unix epoch, each holding one universe
        // filled with 10, 20 and 30. The end time of 120 ms comes one more 40 ms step after the
        // last frame at 80 ms.
        var start = DateTimeOffset.UnixEpoch;
        var frames = Enumerable.Range(0, 3).Select(i => new RALBENOR.Output.ProManaged.StandaloneShow.StandaloneShowFrame
        {
            ReceivedAtUtc = start.AddMilliseconds(40 * i),
            Universes = [Enumerable.Repeat((byte)(10 * (i + 1)), 512)],
        }).ToList();
        var show = device.EshowSerializer!.Serialize(new RALBENOR.Output.Models.EshowParameters { Name = "Loop", FramesCount = 3 }, frames, start.AddMilliseconds(120));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // The progress callbacks do nothing here; the token allows thirty seconds for the write
        // and the read.
        await device.ShowWriteAsync(show, static (_, _) => Task.CompletedTask, timeout.Token);
        var read = await device.ShowReadAsync(static (_, _) => Task.CompletedTask, timeout.Token);

        // The show read back must equal the one written, and decoding it again must give three
        // frames.
        Assert.Equal(show, read);
        var back = device.EshowSerializer.Deserialize(read);
        Assert.Equal(3, back.Frames.Count());
        await ReleaseAsync(config);
    }

    [Fact]
    public async Task TwoWidgets_EachKeepsItsOwnHandle()
    {
        using var left = new WidgetStandIn(0x0A0A0A01, 1, 0x0144);
        using var right = new WidgetStandIn(0x0A0A0A02, 1, 0x0144);
        left.Start();
        right.Start();
        // Both serials are mapped at once, each to its own widget.
        Environment.SetEnvironmentVariable("FTD2XX_STANDIN", $"EN066001@127.0.0.1:{left.Port};EN066002@127.0.0.1:{right.Port}");
        var leftConfig = new OutputConfig { Address = "LUSB-04EN066001", Type = DeviceType.DMX_USB_PRO, DeviceName = "DMX USB PRO", Method = OutputMethod.Usb };
        var rightConfig = new OutputConfig { Address = "LUSB-05EN066002", Type = DeviceType.DMX_USB_PRO, DeviceName = "DMX USB PRO", Method = OutputMethod.Usb };
        var classificator = new OutputDeviceClassificator();
        var leftDevice = (IProManagedDevice)classificator.CreateProManagedDevice(OutputFabric.Instance.OutputHub, leftConfig);
        var rightDevice = (IProManagedDevice)classificator.CreateProManagedDevice(OutputFabric.Instance.OutputHub, rightConfig);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var dmx = new byte[512];

        // Each send puts a different value in channel 1, so each widget's last frame shows which
        // send reached it.
        dmx[0] = 1;
        await leftDevice.SendDmxAsync(dmx, timeout.Token);
        await WaitUntil(() => left.DmxFrameCount == 1, timeout.Token);
        dmx[0] = 2;
        await rightDevice.SendDmxAsync(dmx, timeout.Token);
        await WaitUntil(() => right.DmxFrameCount == 1, timeout.Token);
        // The first widget still gets its own frames after the second one was opened.
        dmx[0] = 3;
        await leftDevice.SendDmxAsync(dmx, timeout.Token);
        await WaitUntil(() => left.DmxFrameCount == 2, timeout.Token);

        // The left widget saw the third value and the right one still counts a single frame, so
        // nothing meant for the left widget reached the right one.
        Assert.Equal((3, 1), (left.LastDmx[1], right.DmxFrameCount));
        await ReleaseAsync(leftConfig);
        await ReleaseAsync(rightConfig);
    }

    [Fact]
    public void DinPixieShowHeader_OutputPortsTwoAndThreeReadBack()
    {
        var serializer = new RALBENOR.Output.ProManaged.StandaloneShow.DinPixieHeaderControlByteSerializer();
        foreach (byte port in new byte[] { 2, 3 })
        {
            var parameters = new RALBENOR.Output.Models.EshowParameters { OutputPortNumber = port, StartOnPowerup = true };
            // Deserialize receives the original parameters along with the serialized header. Both
            // the port number and the power-up flag must come back, for port 2 and for port 3.
            var back = serializer.Deserialize(serializer.Serialize(parameters), parameters);
            Assert.Equal((port, true), (back.OutputPortNumber, back.StartOnPowerup));
        }
    }

    [Fact]
    public void DinPixieShowHeader_OutputPortOneReadsBackAsOne()
    {
        var serializer = new RALBENOR.Output.ProManaged.StandaloneShow.DinPixieHeaderControlByteSerializer();
        var parameters = new RALBENOR.Output.Models.EshowParameters { OutputPortNumber = 1 };
        // Port 1 is checked on its own, with the power-up flag left at its default.
        Assert.Equal(1, serializer.Deserialize(serializer.Serialize(parameters), parameters).OutputPortNumber);
    }

    [Fact]
    public void DeviceLogNames_DifferWithinASecondAndTwelveHoursApart()
    {
        using var logger = new FolderOutputDeviceLogger(new TimingProvider(), new RALBENOR.Utils.FilesystemProvider(), Path.GetTempPath());
        var at = new DateTimeOffset(2024, 5, 1, 1, 2, 3, TimeSpan.Zero);
        // Three names for the same port: two 250 ms apart inside one second, and one twelve hours
        // later. The last two would collide if the hour were written on a 12-hour clock with
        // nothing else to tell them apart.
        var names = new[] { at, at.AddMilliseconds(250), at.AddHours(12) }.Select(t => logger.CreateLogFilename("Port/1", t));
        Assert.Equal(3, names.Distinct().Count());
    }

    [Fact]
    public void UsbProFilter_FindsTheReplyAfterTwoFramesOfAWrongLength()
    {
        // Two frames whose declared length overruns the buffer, a stray byte, then the reply.
        byte[] data = [0x7E, 1, 0xFF, 0, 0xE7, 0, 0x7E, 1, 0xFF, 0, 0xE7, 0x7E, 6, 1, 0, 0xAA, 0xE7];
        // Both bad frames declare 255 bytes (0xFF, 0) and overrun the buffer. The reply starts
        // with its 0x7E at index 11, carries label 6 and a one-byte payload, and ends with 0xE7 at
        // index 16, which are the two numbers expected.
        Assert.Equal((11, 16), new DORMEREL.Devices.MessageFilters.DormerelDmxDeviceMessageFilter().FindMessage(data));
    }

    [Fact]
    public void GatewayList_WithAPixelatorMini_IsRead()
    {
        var mini = new DORMEREL.Devices.Ralbenor.RalbenorPixelatorMiniDeviceDescription { Ipv4Address = System.Net.IPAddress.Parse("127.0.0.7") };
        // The fabric's Create must return exactly one description, and it must equal the
        // serialized one.
        var read = new DORMEREL.Devices.Ralbenor.RalbenorDormerelDeviceDescriptionFabric().Create([1, .. mini.ToBytes()]).Single();
        Assert.Equal(mini, read);
    }

    [Fact]
    public void UniqueBranchHandler_AReplyThenAFrameWithoutOne_GivesTheEmptyBranch()
    {
        // A widget frame carrying a unique branch reply: preamble, then each UID byte as the
        // pair (b | 0xAA, b | 0x55), then the four checksum bytes.
        byte[] uid = [0x45, 0x4E, 0x12, 0x34, 0x56, 0x78];
        byte[] reply = [.. DORMEREL.Devices.MessageFilters.Rdm.DiscoveryUniqueBranchResponseFilter.ResponsePreambleBytes,
            .. uid.SelectMany(b => new[] { (byte)(b | 0xAA), (byte)(b | 0x55) }), 0xAA, 0x55, 0xAA, 0x55];
        // Each widget frame is 0x7E, label 0x0B, payload length as low then high byte, the
        // payload, and 0xE7. The second frame declares an empty payload.
        byte[] withReply = [0x7E, 0x0B, (byte)reply.Length, 0, .. reply, 0xE7];
        byte[] withoutReply = [0x7E, 0x0B, 0, 0, 0xE7];
        var handler = new DORMEREL.Devices.MessageHandlers.Rdm.DmxUsbProDiscoveryUniqueBranchResponseHandler(DORMEREL.Devices.DeviceFabric.Instance);
        var raised = new List<DORMEREL.Devices.Data.Rdm.UniqueBranchDescription>();
        handler.NewMessageArrived += (_, e) => raised.Add(e.Message);

        handler.HandleMessage(withReply);
        handler.HandleMessage(withoutReply);

        // Order matters: the reply yields its UID, and the frame without a payload yields
        // EmptyBranch.
        Assert.Equal([new DORMEREL.Devices.Data.Rdm.UniqueBranchDescription(uid), DORMEREL.Devices.DeviceConstants.EmptyBranch], raised);
    }

    [Fact]
    public void RdmSerializer_ResetRequestIsReadBackByTheRdmReplyParser_AndAnUnmuteWithoutDataIsBuilt()
    {
        // A reset request as DormerelDmxRdmDevice builds it, in the widget frame it is sent in.
        byte[] target = [0x45, 0x4E, 0x00, 0x00, 0x00, 0x07];
        // Create returns the whole widget frame around the RDM request, so the parser receives the
        // complete frame.
        var frame = new OutputFabric().CreateDormerelDmxUsbProRdmMessageSerializer(
            DmxUsbProConstants.RdmPacket, target, RdmConstants.DefaultSourceUid, 3, 0x01, RdmConstants.SET_COMMAND, 0x0011, [1]).Create();
        var parser = DORMEREL.Devices.DeviceFabric.Instance.GetDmxUsbProRdmPayloadExtractor(0x0011);

        parser.HandleMessage(frame);

        Assert.True(parser.MessageReady);
        // The parser made for 0x0011 finds the message and returns its one data byte.
        Assert.Equal([1], parser.GetLastMessage());
        var unmute = new RALBENOR.Output.OutputDevices.Serializers.Rdm.RdmSerializer(RdmConstants.DISC_UN_MUTE, []).Create();
        // With no parameter data, the message length equals PARAMETER_DATA_SLOT, where the
        // checksum starts, and the data length byte is 0.
        Assert.Equal((RdmConstants.PARAMETER_DATA_SLOT, 0), (unmute[RdmConstants.MESSAGE_LENGTH_SLOT], unmute[RdmConstants.PARAMETER_DATA_LENGTH_SLOT]));
        var sum = unmute[..RdmConstants.PARAMETER_DATA_SLOT].Sum(b => b);
        // The 16-bit checksum, stored high byte first, must equal the sum of every byte before it.
        Assert.Equal(sum, unmute[RdmConstants.PARAMETER_DATA_SLOT] << 8 | unmute[RdmConstants.PARAMETER_DATA_SLOT + 1]);
    }

    [Fact]
    public void RdmByteHandler_AOneByteReply_IsAnnouncedToSubscribers()
    {
        var frame = new OutputFabric().CreateDormerelDmxUsbProRdmMessageSerializer(
            DmxUsbProConstants.RdmPacket, [0x45, 0x4E, 0, 0, 0, 7], RdmConstants.DefaultSourceUid, 3, 0x01, RdmConstants.SET_COMMAND, 0x0E03, [5]).Create();
        // A byte handler made for 0x0E03 raises the single data byte of a matching reply, here 5.
        var handler = DORMEREL.Devices.DeviceFabric.Instance.GetDmxUsbProRdmByteHandler(0x0E03);
        var raised = new List<byte>();
        handler.NewMessageArrived += (_, e) => raised.Add(e.Message);

        handler.HandleMessage(frame);

        Assert.Equal([5], raised);
    }

    [Fact]
    public void DiscoveryMuteHandler_AMuteReply_IsAnnouncedToSubscribers()
    {
        var frame = new OutputFabric().CreateDormerelDmxUsbProRdmMessageSerializer(
            DmxUsbProConstants.RdmPacket, [0x45, 0x4E, 0, 0, 0, 7], RdmConstants.DefaultSourceUid, 3, 0x01, 0x11, RdmConstants.DISC_MUTE, [0x01, 0x02]).Create();
        // The mute handler reads the two data bytes high byte first, so 0x01, 0x02 becomes control
        // field 0x0102.
        var handler = DORMEREL.Devices.DeviceFabric.Instance.GetDiscoveryMuteUnMuteResponseHandler(DORMEREL.Devices.MessageHandlers.Rdm.DiscoveryMuteUnMuteType.Mute);
        var raised = new List<ushort>();
        handler.NewMessageArrived += (_, e) => raised.Add(e.Message.ControlField);

        handler.HandleMessage(frame);

        Assert.Equal([(ushort)0x0102], raised);
    }

    /// <summary>
    /// Polls every 20 ms. Cancelling the token makes Task.Delay throw, which fails the calling
    /// test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> done, CancellationToken token)
    {
        while (!done()) await Task.Delay(20, token);
    }
}

/// <summary>The output transform: grand master and virtual dimmers act on intensity channels only.</summary>
public sealed class OutputTransformTests
{
    /// <summary>
    /// Builds a three-channel fixture in universe 0 at the given start channel: dimmer at offset 0,
    /// red at 1 and green at 2.
    /// </summary>
    private static ChannelTypeMap.FixtureEntry Rgbd(Guid id, ushort start, bool virtualDimmer) => new()
    {
        Universe = 0,
        StartChannel = start,
        Channels = [(0, ChannelType.Dimmer, false, -1), (1, ChannelType.Red, false, -1), (2, ChannelType.Green, false, -1)],
        HasVirtualDimmer = virtualDimmer,
        FixtureId = id,
    };

    [Fact]
    public void MasterAndVirtualDimmer_ScaleDimmers_AndLeaveColoursAlone()
    {
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        var map = new ChannelTypeMap();
        // Fixture a covers channels 0 to 2 and has a virtual dimmer; fixture b covers channels 10
        // to 12 and has none.
        map.Rebuild([Rgbd(a, 0, true), Rgbd(b, 10, false)]);
        var frame = new byte[512];
        frame[0] = 200; frame[1] = 100; frame[10] = 200; frame[11] = 100;
        var snapshot = new OutputSnapshot(0, 1, frame, 1);
        var output = new byte[512];
        var mapSnapshot = map.GetSnapshot();

        // The master is 0.5 and fixture a's virtual dimmer is 0. The seeded Random keeps the
        // dithering repeatable.
        new OutputTransform(map, new Random(1)).Apply(snapshot, 0, output, 0.5, mapSnapshot,
            map.GetVirtualDimmersForUniverse(mapSnapshot, 0), new Dictionary<Guid, byte> { [a] = 0 });

        Assert.Equal(1, map.GetPatchedUniverseCount());
        Assert.Equal(0, output[0]);            // master 0.5 and virtual dimmer 0
        // 200 × 0.5 = 100, and the dithering may round that up to 101.
        Assert.InRange(output[10], 100, 101);  // master 0.5 only (dithered)
        // The red channels keep 100 in both fixtures, because neither the master nor the virtual
        // dimmer acts on them.
        Assert.Equal((100, 100), (output[1], output[11]));
    }

    [Fact]
    public void Poison_ShiftsTheUniverseByTheCalibrationOffset()
    {
        var map = new ChannelTypeMap();
        var frame = new byte[512];
        frame[0] = 50;
        var output = new byte[512];
        var mapSnapshot = map.GetSnapshot();

        // No fixtures are patched, so only the poison acts, and a master of 1.0 leaves values
        // unchanged.
        new OutputTransform(map, new Random(1)).Apply(new OutputSnapshot(0, 1, frame, 1), 0, output, 1.0, mapSnapshot,
            map.GetVirtualDimmersForUniverse(mapSnapshot, 0), new Dictionary<Guid, byte>(), new OutputPoison { CalibrationOffset = 3 });

        // CalibrationOffset 3 moves channel 0's value of 50 to index 3 and leaves index 0 at 0.
        Assert.Equal((0, 50), (output[0], output[3]));
    }
}

/// <summary>Firmware images are laid out on the widget's flash pages.</summary>
public sealed class FirmwareConverterTests
{
    [Fact]
    public async Task DmxProImage_IsPaddedToTheFlash_AndATooLargeImageIsRefused()
    {
        var converter = new OutputDeviceClassificator().GetFirmwareConverter(DeviceType.DMX_USB_PRO, 1, null);
        var laid = await converter.PrepareFirmwareForDeviceAsync([1, 2, 3], CancellationToken.None);

        // The three image bytes are followed by 0xFF up to CountOfFirmwarePages × PageSize, the
        // full flash size.
        Assert.Equal(converter.CountOfFirmwarePages * converter.PageSize, laid.Length);
        Assert.Equal(new byte[] { 1, 2, 3, 0xFF }, laid[..4]);
        // An image one byte longer than the laid-out size is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            converter.PrepareFirmwareForDeviceAsync(new byte[laid.Length + 1], CancellationToken.None));
    }
}

/// <summary>Footswitch reports from a RalbenorHw unit become click actions.</summary>
public sealed class FootswitchTests
{
    private sealed class CountingAction : RALBENOR.Output.Footswitch.IFootswitchAction
    {
        public int Count;
        public Task ExecuteActionAsync(CancellationToken cancellationToken)
        {
            // The action can run on another thread, so the count is incremented atomically.
            Interlocked.Increment(ref Count);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Feeds one pedal's state report to the footswitch.
    /// </summary>
    private static void Report(RALBENOR.Output.Footswitch.RalbenorHwFootswitch footswitch, byte number, byte state) =>
        footswitch.ProcessFootswitchData(new RALBENOR.Output.OutputDevices.Usb.Ralbenor.RalbenorHwFootswitchParameters { FootswitchNumber = number, FootswitchState = state });

    [Fact]
    public async Task PressAndRelease_RunsTheSingleClickActionOfThatPedalOnly()
    {
        var footswitch = new RALBENOR.Output.Footswitch.RalbenorHwFootswitch();
        var service = new RALBENOR.Output.Footswitch.FootswitchService();
        service.UseFootswitch(footswitch);
        var pedal0 = new CountingAction();
        var pedal1 = new CountingAction();
        service.AddSingleClickAction(0, pedal0);
        service.AddSingleClickAction(1, pedal1);

        // State 1 and then 0 is a press followed by a release, which together make one single
        // click.
        Report(footswitch, 0, 1);
        Report(footswitch, 0, 0);

        // Actions run asynchronously, so this polls for up to 100 × 20 ms = 2 s before checking
        // that only pedal 0 fired.
        for (var i = 0; i < 100 && pedal0.Count == 0; i++) await Task.Delay(20);
        Assert.Equal(1, pedal0.Count);
        Assert.Equal(0, pedal1.Count);
    }

    [Fact]
    public void ReportForAPedalTheUnitDoesNotHave_IsRefused()
    {
        var footswitch = new RALBENOR.Output.Footswitch.RalbenorHwFootswitch();
        // FootswitchCount itself is refused as a pedal number, while 0 and 1 were accepted above.
        // ThrowsAny also accepts exception types derived from ArgumentException.
        Assert.ThrowsAny<ArgumentException>(() => Report(footswitch, RALBENOR.Output.Footswitch.RalbenorHwFootswitch.FootswitchCount, 1));
    }
}
