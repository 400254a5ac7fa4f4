/*
 * Shared base for fader attribute view models: an availability flag plus disposal.
 */
namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public interface IFaderAttributeBase : IDisposable
{
    bool IsAvailable { get; }
}
