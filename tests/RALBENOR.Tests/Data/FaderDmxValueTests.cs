/*
 * Checks how fader values reach DMX output. SixteenBitHelper rounds and clamps a 0–65535 value and
 * splits it into a (fine, coarse) pair, and Combine rebuilds coarse × 256 + fine.
 * FaderMappedValuesCache formats labels the same way under any current culture and returns one
 * cached string per value. A fader's channel presets must come back unchanged through an
 * XmlSerializer save and load.
 */
using System.Xml.Serialization;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using Xunit;

namespace RALBENOR.Tests.DataTests;

/// <summary>
/// Fader values on their way to DMX: a 16-bit value splits into the coarse (high) byte and the fine
/// (low) byte and back, and the fader label shows the mapped value.
/// </summary>
public class FaderDmxValueTests
{
    [Fact]
    public void SixteenBitFader_SplitsIntoFineAndCoarseBytes_AndCombinesBack()
    {
        // Half a 16-bit fader: 0.5 × 65535 rounds to 32768, coarse 128, fine 0.
        var (fine, coarse) = SixteenBitHelper.Separate(0.5 * 65535.0);
        Assert.Equal((0d, 128d), (fine, coarse));
        Assert.Equal(32768d, SixteenBitHelper.Combine(fine, coarse));

        // 300.6 rounds to 301, which is 1 × 256 + 45, so coarse is 1 and fine is 45. Combine
        // therefore gives back 301, not the unrounded input.
        var (fine2, coarse2) = SixteenBitHelper.Separate(300.6);
        Assert.Equal((45d, 1d), (fine2, coarse2));
        Assert.Equal(301d, SixteenBitHelper.Combine(fine2, coarse2));
    }

    [Fact]
    public void SixteenBitValues_OutsideTheRange_AreClamped_AndByteMarkersTellCoarseFromFine()
    {
        // 70000 clamps to 65535, and both of its bytes are 255. -3 clamps to 0.
        Assert.Equal((255d, 255d), SixteenBitHelper.Separate(70000));
        Assert.Equal((0d, 0d), SixteenBitHelper.Separate(-3));

        Assert.False(SixteenBitHelper.Is16Bit(-1, -1));
        Assert.True(SixteenBitHelper.IsCoarseChannel(3));
        Assert.True(SixteenBitHelper.IsFineChannel(4));
    }

    [Fact]
    public void FaderLabel_ShowsTheMappedValue_WithAPointInEveryCulture()
    {
        var previous = System.Globalization.CultureInfo.CurrentCulture;
        // German formatting would write 12,5, so running under this culture shows whether the
        // label ignores the current culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Assert.Equal("12.5", FaderMappedValuesCache.Instance.GetMappedValue(12.5));
            // This uses Same, not Equal: repeated lookups of one value must return the identical
            // cached string instance.
            Assert.Same(FaderMappedValuesCache.Instance.GetMappedValue(12.5), FaderMappedValuesCache.Instance.GetMappedValue(12.5));
        }
        finally
        {
            // The culture belongs to the test thread, so it is put back even when an assertion
            // fails.
            System.Globalization.CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void ChannelPresets_KeepTheirWheelColourAndModeFields_ThroughASavedFader()
    {
        // Every field holds a non-default value, so a field dropped by the save or the load makes
        // the final comparison fail.
        var preset = new ChannelPreset
        {
            Name = "Red", MinValue = 10, MaxValue = 19, AttribId = 7, Category = ChannelFunctionCategory.ColorStatic,
            ColorHex = "#FF0000", SecondaryColorHex = "#00FF00", WheelName = "Colour 1", WheelSlotIndex = 2,
            PhysicalFrom = 0.5f, PhysicalTo = 1f, ModeMasterChannelId = "Mode", ModeFromDmx = 0, ModeToDmx = 127,
        };
        var state = new DmxChannelConfigState
        {
            Name = "Colour",
            Metadata = new ChannelMetadata { Name = "Colour", ChannelType = ChannelType.ColorWheel, Presets = [preset] },
        };
        var serializer = new XmlSerializer(typeof(RALBENOR.Data.Models.Fader));
        var saved = new StringWriter();
        serializer.Serialize(saved, new RALBENOR.Data.Models.Fader { Settings = DmxChannelConfigState.ConvertToModel(state) });

        var loaded = (RALBENOR.Data.Models.Fader)serializer.Deserialize(new StringReader(saved.ToString()))!;

        // Assert.Single also requires that exactly one preset was saved. ToPreset turns the loaded
        // model back into a ChannelPreset, which is compared using its own equality.
        Assert.Equal(preset, Assert.Single(loaded.Settings.Presets).ToPreset());
    }
}
