using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Tells whether a fader belongs to one class of faders (a colour component, a channel type, ...).
/// </summary>
public interface IFaderClassificator
{
    bool BelongsToThisClass(IFaderViewModel fader);
}
