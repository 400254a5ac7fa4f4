/*
 * Runs Python-like scripts through the macros engine over faders built directly from state, with
 * null services. One script sets a channel value, branches on a channel name and mixes a colour.
 * The other checks that a raised error or unparsable text throws nothing and that a locked fader
 * keeps its value.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Macros;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

public class MacrosTests
{
    private static FaderViewModel Fader(int address, string mapping) =>
        new(new FixtureFaderState { Id = Guid.NewGuid(), DmxAddress = address, MappingName = mapping, Maximum = 255 }, null!, null!);

    [Fact]
    public void Script_SetsAFaderAndMixesAColourOnTheRgbChannels()
    {
        var dimmer = Fader(1, "Dimmer");
        var red = Fader(2, "Red");
        var green = Fader(3, "GREEN");
        var blue = Fader(4, "blue");
        var engine = new MacrosEngine();
        engine.SetFaders(new List<IFaderViewModel> { dimmer, red, green, blue });

        // The assertions expect the colour to reach the Red, GREEN and blue faders despite their
        // mixed-case names, and all four faders to end up selected.
        engine.Execute("SetChVal(1, 200)\nif GetChName(1) == 'Dimmer':\n    RgbColour(10, 20, 30)\nSelectCh(1, True)");

        Assert.Equal(200, dimmer.UserValue);
        Assert.Equal((10d, 20d, 30d), (red.UserValue, green.UserValue, blue.UserValue));
        Assert.True(red.IsSelected && green.IsSelected && blue.IsSelected && dimmer.IsSelected);
    }

    [Fact]
    public void Script_ErrorsAreSwallowedAndLockedFadersKeepTheirValue()
    {
        var locked = new FaderViewModel(new FixtureFaderState { Id = Guid.NewGuid(), DmxAddress = 7, IsLocked = true, UserValue = 5, Value = 5 }, null!, null!);
        var engine = new MacrosEngine();
        engine.SetFaders(new List<IFaderViewModel> { locked });

        engine.Execute("SetChVal(7, 99)\nraise Exception('stop')\nSetChVal(7, 1)");
        engine.Execute("this is not python");

        Assert.Equal(5, locked.UserValue);
    }
}
