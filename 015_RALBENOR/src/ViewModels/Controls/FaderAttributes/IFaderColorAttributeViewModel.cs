/*
 * Colour attribute contract for the fader panel. It exposes one range fader per colour channel
 * (RGB, white, amber, UV, lime, CMY, colour wheel, colour temperature channels and tint). It also
 * supports lookup by ChannelType through HasChannelType and GetFaderForType, lists the colour
 * channels present, and holds per-pixel selection state. Paired low and high target values for
 * red, green and blue can be set by callers, alongside read-only output values for the same six
 * slots.
 */
using System.Collections.ObjectModel;
using RALBENOR.Data.ColorScience;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public interface IFaderColorAttributeViewModel : IFaderAttributeBase
{
    ReadOnlyObservableCollection<ColorFaderInfo> ColorFaders { get; }
    IReadOnlyList<ChannelType> AvailableColorChannels { get; }

    bool HasChannelType(ChannelType channelType);
    IFaderRangeAttributeViewModel GetFaderForType(ChannelType channelType);

    IFaderRangeAttributeViewModel Red { get; }
    IFaderRangeAttributeViewModel Green { get; }
    IFaderRangeAttributeViewModel Blue { get; }
    IFaderRangeAttributeViewModel White { get; }
    IFaderRangeAttributeViewModel Amber { get; }
    IFaderRangeAttributeViewModel Uv { get; }
    IFaderRangeAttributeViewModel Lime { get; }
    IFaderRangeAttributeViewModel Cyan { get; }
    IFaderRangeAttributeViewModel Magenta { get; }
    IFaderRangeAttributeViewModel Yellow { get; }
    IFaderRangeAttributeViewModel ColorWheel { get; }
    IFaderRangeAttributeViewModel Cto { get; }
    IFaderRangeAttributeViewModel Ctb { get; }
    IFaderRangeAttributeViewModel Ctc { get; }
    IFaderRangeAttributeViewModel Ctp { get; }
    IFaderRangeAttributeViewModel Tint { get; }
    bool IsRgbMode { get; }
    bool IsCmyMode { get; }
    bool HasColorWheel { get; }
    ReadOnlyObservableCollection<ColorWheelViewModel> ColorWheels { get; }

    bool HasColorTemperature { get; }

    bool HasUniformSignature { get; }
    int PixelCount { get; }
    bool ShowPixelSelector { get; }
    ReadOnlyObservableCollection<PixelItemViewModel> PixelItems { get; }

    double TargetLowRed { get; set; }
    double TargetHiRed { get; set; }
    double TargetLowGreen { get; set; }
    double TargetHiGreen { get; set; }
    double TargetLowBlue { get; set; }
    double TargetHiBlue { get; set; }

    /// <summary>
    /// Output values are get-only, unlike the Target values above, so this interface only lets
    /// callers read them.
    /// </summary>
    double OutputLowRed { get; }
    double OutputHiRed { get; }
    double OutputLowGreen { get; }
    double OutputHiGreen { get; }
    double OutputLowBlue { get; }
    double OutputHiBlue { get; }

    ColorMixMode SelectedMode { get; set; }

    /// <summary>
    /// IsInteracting is settable while IsOverrideMode is read-only; ReengageMasterMode is offered
    /// both as a method and as a command.
    /// </summary>
    bool IsInteracting { get; set; }
    bool IsOverrideMode { get; }

    void ReengageMasterMode();

    System.Windows.Input.ICommand ReengageMasterModeCommand { get; }
}
