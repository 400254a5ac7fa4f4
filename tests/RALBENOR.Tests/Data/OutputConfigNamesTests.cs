/*
 * Checks that output settings round-trip through XmlSerializer using canonical names: values set
 * by alias spellings are written under the canonical element text and read back equal to the
 * canonical members. It also pins the display names of output methods, MIDI event types, device
 * types and channel types.
 */
using System.Xml.Serialization;
using RALBENOR.Data;
using Xunit;

namespace RALBENOR.Tests.DataTests;

/// <summary>
/// Output settings (output-settings.xml) name the output method and device type; the earlier
/// spellings that callers still use are aliases, and what is written and shown is the canonical name.
/// </summary>
public class OutputConfigNamesTests
{
    [Fact]
    public void OutputConfig_WrittenAndReadBack_KeepsMethodAndType_UnderTheirCanonicalNames()
    {
        var serializer = new XmlSerializer(typeof(OutputConfig));
        var config = new OutputConfig { Method = OutputMethod.Usb, Type = DeviceType.UsbProMk2A, Name = "Widget" };

        var writer = new StringWriter();
        serializer.Serialize(writer, config);
        string xml = writer.ToString();
        var back = (OutputConfig)serializer.Deserialize(new StringReader(xml))!;

        // Usb and UsbProMk2A were set, yet DMX and DMX_USB_PRO_MK2 are what appear in the XML.
        Assert.Contains("<Method>DMX</Method>", xml);
        Assert.Contains("<Type>DMX_USB_PRO_MK2</Type>", xml);
        Assert.Equal(OutputMethod.DMX, back.Method);
        Assert.Equal(DeviceType.DmxUsbProMk2, back.Type);
        Assert.Equal("DMX", config.OutputMethodName);
        // ArtNet shows as Unicast, its display name rather than its member spelling.
        Assert.Equal("Unicast", new OutputConfig { Method = OutputMethod.ArtNet }.OutputMethodName);
    }

    [Fact]
    public void EveryValue_ShowsItsCanonicalName()
    {
        Assert.Equal(["NONE", "ARTNET_BROADCAST", "ARTNET_UNICAST", "ArtNetDmx", "DMX", "E131", "DORMEREL"],
            Enum.GetValues<OutputMethod>().Distinct().Order().Select(v => v.ToString()));
        Assert.Equal("NoteOn", MidiEventType.Note.ToString());
        Assert.Equal("ControlChange", MidiEventType.CC.ToString());
        Assert.Equal("RALBENOR_EQLN_HW", DeviceType.RalbenorHw.ToString());
        Assert.Equal("PixelUsbLedDriver", DeviceType.DinPixie.ToString());
        Assert.Equal("Red", RALBENOR.Data.Fixtures.ChannelType.ColorR.ToString());
        Assert.Equal("Uv", RALBENOR.Data.Fixtures.ChannelType.UV.ToString());
    }
}
