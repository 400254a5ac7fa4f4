using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Determines whether a fader represents an RGB colour-component master.
/// </summary>
/// <remarks>
/// Delegates to <see cref="ChannelTypeExtensions.IsRgbComponent"/> on the fader's channel type;
/// a fader without settings is treated as <see cref="ChannelType.Unknown"/>.
/// </remarks>
public sealed class RgbComponentClassificator : IFaderClassificator
{
    /// <inheritdoc />
    public bool BelongsToThisClass(IFaderViewModel fader) =>
        (fader?.Settings?.ChannelType ?? ChannelType.Unknown).IsRgbComponent();
}
