using RALBENOR.Output.DmxInput;

namespace RALBENOR.Output.Adapters;

/// <summary>Sizes of the frames the USB DMX adapters hand to a widget.</summary>
public static class UsbDmxOutput
{
    /// <summary>Channels of one DMX universe.</summary>
    public const int UniverseSize = UniverseSnapshot.UniverseSize;
}
