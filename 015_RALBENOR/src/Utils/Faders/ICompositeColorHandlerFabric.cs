using RALBENOR.Avalonia.Utils.Faders;

namespace RALBENOR.Utils.Faders;

/// <summary>
/// Builds colour handlers from RGB faders, or from CMY faders when the faders hold no RGB set.
/// </summary>
public interface ICompositeColorHandlerFabric : IFaderUserValueHandlerFabric
{
}
