using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Classificator for faders that are part of a per-fixture CMY channel group
/// (Cyan, Magenta, Yellow). Matches by <see cref="ChannelTypeExtensions.IsCmyComponent"/>.
/// </summary>
public sealed class CmyComponentClassificator : IFaderClassificator
{
    /// <summary>
    /// Returns true if the fader's channel type is one of Cyan / Magenta / Yellow.
    /// </summary>
    public bool BelongsToThisClass(IFaderViewModel fader)
    {
        // A null fader or null settings falls back to the default ChannelType value, which is then
        // tested like any other type.
        return (fader?.Settings?.ChannelType).GetValueOrDefault().IsCmyComponent();
    }
}
