using RALBENOR.Rendering.Stage;

namespace RALBENOR.ObveZa;

/// <summary>
/// Holds the latest scene and camera published by the presenter and hands them to the stage.
/// A frame is built only when a new scene was posted, the surface size differs from the last
/// presented frame, or the last built frame was not presented.
/// </summary>
internal sealed class StageSceneSource : IStageFrameSource
{
  /// <summary>
  /// Guards all fields below, since posting and building run on different paths.
  /// </summary>
  private readonly object gate = new();
  private Action wake;
  private StageScene scene;
  private ICamera camera;
  // Set when a new scene was posted or the last built frame was not presented.
  private bool dirty;
  // Size the last frame was built at.
  private int builtWidth;
  private int builtHeight;
  // Size the last presented frame was built at.
  private int presentedWidth;
  private int presentedHeight;

  public void Bind(Action wakeCallback)
  {
    wake = wakeCallback;
  }

  /// <summary>
  /// Publishes a freshly built scene tree and wakes the stage so a frame renders now.
  /// Called from the presenter's update path.
  /// </summary>
  public void PostScene(StageScene pending, ICamera pendingCamera)
  {
    lock (gate)
    {
      scene = pending;
      camera = pendingCamera;
      dirty = true;
    }

    // Invoked outside the lock so the callback cannot deadlock against TryBuildFrame.
    wake?.Invoke();
  }

  public bool TryBuildFrame(int width, int height, out StageScene built, out ICamera builtCamera)
  {
    lock (gate)
    {
      built = scene;
      builtCamera = camera;
      // Builds only when a scene and camera exist and there is a new post, an unpresented frame,
      // or a size change since the last presented frame.
      if (scene == null || camera == null || !dirty && width == presentedWidth && height == presentedHeight)
        return false;
      dirty = false;
      // Remembered so FrameDone can record the size that actually reached the screen.
      builtWidth = width;
      builtHeight = height;
      return true;
    }
  }

  /// <inheritdoc />
  public void FrameDone(bool presented)
  {
    lock (gate)
    {
      if (presented)
      {
        // Only presented sizes suppress rebuilding; a built but unpresented size does not.
        presentedWidth = builtWidth;
        presentedHeight = builtHeight;
        return;
      }

      // An unpresented frame marks the source dirty so the next call rebuilds it.
      dirty = true;
    }
  }
}
