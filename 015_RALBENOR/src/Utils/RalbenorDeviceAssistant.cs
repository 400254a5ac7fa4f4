/*
 * Converts a device's three LED colour bytes into one of eight named colours or an opaque Avalonia
 * Color, and back again. It also copies configuration between a device and its configuration view
 * model. SetConfigParametersToViewModel fills the view model from the device.
 * ConfigParametersChanged compares the two field by field. SetConfigParametersToDevice writes the
 * edited values back. Every colour path reads or writes the device's RgbValues at indexes 0, 1 and
 * 2 as red, green and blue.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Diagnostics;
using RALBENOR.Output;
using RALBENOR.ViewModels;

namespace RALBENOR.Utils;

public sealed class RalbenorDeviceAssistant : IRalbenorDeviceAssistant
{
    /// <summary>
    /// Snaps the device's current colour to the nearest named colour, so non-saturated bytes such
    /// as (128, 0, 0) still give Red.
    /// </summary>
    public RalbenorLedColourListOrder GetRalbenorLedColour(IRalbenorDevice device)
    {
        if (device is null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        var (r, g, b) = GetRgbValues(device);

        return GetLedColourForRgbValues(r, g, b);
    }

    /// <summary>
    /// Treats each channel as simply on (non-zero) or off (zero), which yields exactly eight
    /// outcomes. For example, (0, 40, 200) has red off, green on and blue on, so it maps to Cyan,
    /// while (0, 0, 0) maps to Off.
    /// </summary>
    private static RalbenorLedColourListOrder GetLedColourForRgbValues(byte r, byte g, byte b)
    {
        RalbenorLedColourListOrder ledColour;

        if (r == 0)
        {
            if (g == 0)
            {
                if (b == 0)
                {
                    ledColour = RalbenorLedColourListOrder.Off;
                }
                else
                {
                    ledColour = RalbenorLedColourListOrder.Blue;
                }
            }
            else
            {
                if (b > 0)
                {
                    ledColour = RalbenorLedColourListOrder.Cyan;
                }
                else
                {
                    ledColour = RalbenorLedColourListOrder.Green;
                }
            }
        }
        else if (g > 0)
        {
            if (b == 0)
            {
                ledColour = RalbenorLedColourListOrder.Yellow;
            }
            else
            {
                ledColour = RalbenorLedColourListOrder.White;
            }
        }
        else if (b > 0)
        {
            ledColour = RalbenorLedColourListOrder.Purple;
        }
        else
        {
            ledColour = RalbenorLedColourListOrder.Red;
        }

        return ledColour;
    }

    /// <summary>
    /// Returns the device's exact bytes with full alpha, unlike GetRalbenorLedColour, which snaps
    /// them to a named colour.
    /// </summary>
    public Color GetRalbenorLedColor(IRalbenorDevice ralbenor)
    {
        if (ralbenor is null)
        {
            throw new ArgumentNullException(nameof(ralbenor));
        }

        var (r, g, b) = GetRgbValues(ralbenor);

        return new Color(255, r, g, b);
    }

    /// <summary>
    /// Requires RgbValues to hold at least three entries in red, green, blue order.
    /// </summary>
    private static (byte r, byte g, byte b) GetRgbValues(IRalbenorDevice device)
    {
        if (device is null)
        {
            ThrowHelper.ThrowArgumentNullException("RalbenorDevice device is null");
        }

        byte r = device.RgbValues[0];
        byte g = device.RgbValues[1];
        byte b = device.RgbValues[2];

        return (r, g, b);
    }

    /// <summary>
    /// Compares the exact bytes and ignores alpha, so (128, 0, 0) and (255, 0, 0) count as
    /// different even though both snap to Red.
    /// </summary>
    private bool RalbenorLedColourEquals(IRalbenorDevice device, Color color)
    {
        if (device is null)
        {
            ThrowHelper.ThrowArgumentNullException("RalbenorDevice device is null");
        }

        var (r, g, blue) = GetRgbValues(device);

        if (!r.Equals(color.R))
            return false;

        if (!g.Equals(color.G))
            return false;

        if (!blue.Equals(color.B))
            return false;

        return true;
    }

    /// <summary>
    /// Accepts any colour, and the alpha channel plays no part; for example, (10, 10, 0) maps to
    /// Yellow.
    /// </summary>
    public RalbenorLedColourListOrder ConvertColorToIndex(Color color)
    {
        return GetLedColourForRgbValues(color.R, color.G, color.B);
    }

    /// <summary>
    /// Returns full-intensity channels, so converting a colour to an index and back can change its
    /// bytes: (10, 10, 0) becomes (255, 255, 0).
    /// </summary>
    public Color ConvertIndexToColor(RalbenorLedColourListOrder index)
    {
        (byte r, byte g, byte b) = GetRgbValues(index);

        return new Color(255, r, g, b);
    }

    /// <summary>
    /// Values outside the eight named colours fall through to (0, 0, 0), which is the same as Off.
    /// </summary>
    private static (byte r, byte g, byte b) GetRgbValues(RalbenorLedColourListOrder colour)
    {
        switch (colour)
        {
            case RalbenorLedColourListOrder.Off:
                return (0, 0, 0);
            case RalbenorLedColourListOrder.Red:
                return (255, 0, 0);
            case RalbenorLedColourListOrder.Green:
                return (0, 255, 0);
            case RalbenorLedColourListOrder.Blue:
                return (0, 0, 255);
            case RalbenorLedColourListOrder.Yellow:
                return (255, 255, 0);
            case RalbenorLedColourListOrder.Purple:
                return (255, 0, 255);
            case RalbenorLedColourListOrder.Cyan:
                return (0, 255, 255);
            case RalbenorLedColourListOrder.White:
                return (255, 255, 255);
            default:
                return (0, 0, 0);
        }
    }

    /// <summary>
    /// Writes the saturated bytes of the chosen named colour, replacing any intermediate values the
    /// device held.
    /// </summary>
    public void SetRalbenorLedColour(IRalbenorDevice ralbenor, RalbenorLedColourListOrder ralbenorSelectedLedColour)
    {
        if (ralbenor is null)
        {
            ThrowHelper.ThrowArgumentNullException("ralbenor is null");
        }

        var (r, g, b) = GetRgbValues(ralbenorSelectedLedColour);

        SetLedColour(ralbenor, r, g, b);
    }

    private static void SetLedColour(IRalbenorDevice device, byte r, byte g, byte b)
    {
        if (device is null)
        {
            ThrowHelper.ThrowArgumentNullException("ralbenor is null");
        }

        device.RgbValues[0] = r;
        device.RgbValues[1] = g;
        device.RgbValues[2] = b;
    }

    /// <summary>
    /// Copies only the R, G and B channels, because the device stores no alpha.
    /// </summary>
    private static void SetLedColour(IRalbenorDevice device, Color color)
    {
        Guard.IsNotNull(device, nameof(device));

        device.RgbValues[0] = color.R;
        device.RgbValues[1] = color.G;
        device.RgbValues[2] = color.B;
    }

    /// <summary>
    /// Writes every editable field from the view model into the device object.
    /// </summary>
    public void SetConfigParametersToDevice(IRalbenorDevice ralbenor, IRalbenorDeviceConfigurationViewModel viewModel)
    {
        Guard.IsNotNull(ralbenor, nameof(ralbenor));
        Guard.IsNotNull(viewModel, nameof(viewModel));

        SetLedColour(ralbenor, viewModel.RalbenorLedColor);
        ralbenor.DhcpClientEnabled = viewModel.DhcpEnabled;
        ralbenor.DhcpServerEnabled = viewModel.DhcpServerEnabled;
        ralbenor.FootSwitchesEnabled = viewModel.FootswitchEnabled;
        ralbenor.InvertFootswitches = viewModel.FootswitchInverted;

        // The static addresses are written only when the DHCP client is off, so while DHCP is on
        // the device keeps its previous static values.
        if (!viewModel.DhcpEnabled)
        {
            ralbenor.StaticIp = viewModel.StaticIpViewModel.IpAddress;
            ralbenor.StaticNetmask = viewModel.StaticNetmaskViewModel.IpAddress;
            ralbenor.StaticGateway = viewModel.StaticGatewayViewModel.IpAddress;
        }

        ralbenor.DmxMabTime = viewModel.DmxMabTime;
        ralbenor.DmxOutputBreakTime = viewModel.DmxOutputBreakTime;
        ralbenor.DmxRepeatRate = viewModel.DmxRepeatRate;
        ralbenor.LedFadeSpeed = viewModel.LedFadeSpeed;
        // The view model's list indexes are cast through byte, so the index numbers must match the
        // enum's numeric values.
        ralbenor.LedFadeType = (DeviceApi.LED_FADE_TYPE)(byte)viewModel.RalbenorLedFadeTypeIndex;
        ralbenor.PortAssignment = (DeviceApi.PORT_ASSIGNMENT)(byte)viewModel.PortAssignmentIndex;
    }

    /// <summary>
    /// Loads the device into the view model. Afterwards ConfigParametersChanged returns false until
    /// the user edits a value, as long as each static-address view model's parsed IpAddress equals
    /// the device's value.
    /// </summary>
    public void SetConfigParametersToViewModel(IRalbenorDevice ralbenor, IRalbenorDeviceConfigurationViewModel viewModel)
    {
        Guard.IsNotNull(ralbenor, nameof(ralbenor));
        Guard.IsNotNull(viewModel, nameof(viewModel));

        viewModel.RalbenorLedColor = GetRalbenorLedColor(ralbenor);
        // The index is taken from the exact device colour, so a device holding (128, 0, 0) shows
        // Red in the list but keeps (128, 0, 0) as its colour.
        viewModel.RalbenorLedColourIndex = (int)ConvertColorToIndex(viewModel.RalbenorLedColor);
        viewModel.FootswitchEnabled = ralbenor.FootSwitchesEnabled;
        viewModel.FootswitchInverted = ralbenor.InvertFootswitches;
        viewModel.DhcpEnabled = ralbenor.DhcpClientEnabled;
        viewModel.DhcpServerEnabled = ralbenor.DhcpServerEnabled;
        viewModel.StaticIpViewModel.ParseIpAddress(ralbenor.StaticIp);
        viewModel.StaticNetmaskViewModel.ParseIpAddress(ralbenor.StaticNetmask);
        viewModel.StaticGatewayViewModel.ParseIpAddress(ralbenor.StaticGateway);
        viewModel.DmxMabTime = ralbenor.DmxMabTime;
        viewModel.DmxOutputBreakTime = ralbenor.DmxOutputBreakTime;
        viewModel.DmxRepeatRate = ralbenor.DmxRepeatRate;
        viewModel.LedFadeSpeed = ralbenor.LedFadeSpeed;
        viewModel.RalbenorLedFadeTypeIndex = (int)ralbenor.LedFadeType;
        viewModel.PortAssignmentIndex = (int)ralbenor.PortAssignment;
    }

    /// <summary>
    /// Returns true at the first field that differs and false only when every compared field
    /// matches.
    /// </summary>
    public bool ConfigParametersChanged(IRalbenorDevice ralbenor, IRalbenorDeviceConfigurationViewModel viewModel)
    {
        Guard.IsNotNull(ralbenor, nameof(ralbenor));
        Guard.IsNotNull(viewModel, nameof(viewModel));

        var ralbenorLedColourIsEqual = RalbenorLedColourEquals(ralbenor, viewModel.RalbenorLedColor);

        if (ralbenorLedColourIsEqual is false)
        {
            return true;
        }

        bool boolValue = ralbenor.DhcpClientEnabled;

        if (!boolValue.Equals(viewModel.DhcpEnabled))
        {
            return true;
        }

        boolValue = ralbenor.DhcpServerEnabled;

        if (!boolValue.Equals(viewModel.DhcpServerEnabled))
        {
            return true;
        }

        boolValue = ralbenor.FootSwitchesEnabled;

        if (!boolValue.Equals(viewModel.FootswitchEnabled))
        {
            return true;
        }

        boolValue = ralbenor.InvertFootswitches;

        if (!boolValue.Equals(viewModel.FootswitchInverted))
        {
            return true;
        }

        // The static addresses are compared even when DHCP is enabled, whereas
        // SetConfigParametersToDevice skips them in that case.
        if (!viewModel.StaticIpViewModel.IpAddress.Equals(ralbenor.StaticIp))
        {
            return true;
        }

        if (!viewModel.StaticNetmaskViewModel.IpAddress.Equals(ralbenor.StaticNetmask))
        {
            return true;
        }

        if (!viewModel.StaticGatewayViewModel.IpAddress.Equals(ralbenor.StaticGateway))
        {
            return true;
        }

        ushort ushortValue = viewModel.DmxMabTime;

        if (!ushortValue.Equals(ralbenor.DmxMabTime))
        {
            return true;
        }

        ushortValue = viewModel.DmxOutputBreakTime;

        if (!ushortValue.Equals(ralbenor.DmxOutputBreakTime))
        {
            return true;
        }

        byte byteValue = viewModel.DmxRepeatRate;

        if (!byteValue.Equals(ralbenor.DmxRepeatRate))
        {
            return true;
        }

        byteValue = viewModel.LedFadeSpeed;

        if (!byteValue.Equals(ralbenor.LedFadeSpeed))
        {
            return true;
        }

        var intValue = viewModel.RalbenorLedFadeTypeIndex;

        if (intValue != (int)ralbenor.LedFadeType)
        {
            return true;
        }

        intValue = viewModel.PortAssignmentIndex;

        if (intValue != (int)ralbenor.PortAssignment)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Divides 1000 by the sum of 44 and both times using integer division, then truncates the
    /// result. For example, a MAB of 12 and a break of 88 give 1000 / 144 = 6. Because the divisor
    /// is at least 44, the result is at most 22 and always fits in a byte. The addition is done in
    /// int, so large ushort inputs do not wrap.
    /// </summary>
    public byte CalculateDmxRepeatRateMax(ushort dmxMabTime, ushort dmxBreakTime)
    {
        return (byte)(1000 / (44 + dmxMabTime + dmxBreakTime));
    }
}
