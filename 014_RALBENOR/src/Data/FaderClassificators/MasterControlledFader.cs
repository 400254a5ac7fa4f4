using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Determines whether a fader is a dimmer or virtual dimmer channel.
/// </summary>
/// <remarks>
/// Only <see cref="ChannelType.Dimmer"/> and <see cref="ChannelType.VirtualDimmer"/> faders
/// belong to this class; all other channel types are rejected.
/// </remarks>
public sealed class MasterControlledFader : IFaderClassificator
{
    /// <inheritdoc />
    public bool BelongsToThisClass(IFaderViewModel fader) =>
        fader?.Settings?.ChannelType is ChannelType.Dimmer or ChannelType.VirtualDimmer;
}
