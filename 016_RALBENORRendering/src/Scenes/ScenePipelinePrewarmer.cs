using RALBENOR.Data.Time;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Builds the pipelines of every registered scene ahead of use: each scene is initialized once
/// on the device and torn down again, which leaves its shaders and pipelines in the device's
/// shared resource cache, so selecting a scene later does not stall a frame.
/// </summary>
public static class ScenePipelinePrewarmer
{
    /// <summary>
    /// Prewarms every scene of <see cref="RhiSceneRegistry"/>, off the calling thread when
    /// <paramref name="backgroundWork"/> is given. A scene that fails is skipped; the number of
    /// scenes prewarmed is returned.
    /// </summary>
    public static async Task<int> PrewarmAllAsync(IRhi rhi, IBackgroundWork? backgroundWork = null)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        int warmed = 0;
        void Prewarm()
        {
            foreach (string name in RhiSceneRegistry.AvailableNames)
            {
                if (PrewarmScene(rhi, name))
                    warmed++;
            }
        }

        if (backgroundWork != null)
            await backgroundWork.Run(Prewarm).ConfigureAwait(false);
        else
            Prewarm();
        return warmed;
    }

    private static bool PrewarmScene(IRhi rhi, string name)
    {
        IRhiScene scene = RhiSceneRegistry.Create(name);
        try
        {
            scene.Initialize(rhi);
            scene.DeInitialize(rhi);
            return true;
        }
        catch (Exception ex)
        {
            RALBENOR.Utils.ClaudeDebugLog.Write($"ScenePipelinePrewarmer {name} {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        finally
        {
            scene.Dispose();
        }
    }
}
