using RALBENOR.Rendering.Stage;

namespace RALBENOR.ObveZa;

/// <summary>
/// A frame source feeds the stage; the stage calls TryBuildFrame and then FrameDone for each frame
/// it builds.
/// </summary>
public interface IStageFrameSource
{
    // Bind a callback the source invokes after publishing a new frame so the stage wakes.
    void Bind(Action wake);
    // One frame for the current surface size, or false when nothing new is ready to present.
    bool TryBuildFrame(int width, int height, out StageScene scene, out ICamera camera);
    // Reports back whether the built frame reached a presentation target.
    void FrameDone(bool presented);
    // Per-refresh service hook; does nothing by default.
    public void PaceByRefresh(TimeProvider clock)
    {
    }

    // Whether the stage should tick at the display's refresh rate for this source.
    public bool WantsRefresh => false;
}
