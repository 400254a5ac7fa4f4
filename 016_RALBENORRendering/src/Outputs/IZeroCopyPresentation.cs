/*
 * Checks for or tries to take a canvas surface, each call also giving a flag tied to
 * ReadyAfterDrop.
 */
using RALBENOR.Rendering.Abstractions;

namespace RALBENOR.Rendering.Outputs;

public interface IZeroCopyPresentation
{
    bool CanTakeFrame(out bool readyAfterDropFollows);
    bool TryConsumeSurface(ICanvasSurface surface, out bool readyAfterDropFollows);

    event Action ReadyAfterDrop;
}
