using RALBENOR.Rendering.Stage;

namespace RALBENOR.ObveZa;

/// <summary>
/// A session that draws stage frames; <see cref="Render"/> returns the frame's status, because a
/// dropped frame keeps the last image on screen.
/// </summary>
public interface IStageFrameSession
{
    int Render(StageScene scene, ICamera camera, int width, int height);
}
