using RALBENOR.Data.Time;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Builds the pipelines of every scene ahead of use: each scene type of the program is created,
/// initialized once on the device and torn down again, which leaves its shaders and pipelines
/// in the device's shared resource cache, so selecting a scene later does not stall a frame.
/// </summary>
public static class ScenePipelinePrewarmer
{
    /// <summary>
    /// Prewarms every scene type (each public <see cref="IRhiScene"/> with a parameterless
    /// constructor), off the calling thread when <paramref name="backgroundWork"/> is given. A
    /// scene that fails is skipped; the number of scenes prewarmed is returned.
    /// </summary>
    public static async Task<int> PrewarmAllAsync(IRhi rhi, IBackgroundWork? backgroundWork = null)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        int warmed = 0;
        void Prewarm()
        {
            foreach (Type sceneType in SceneTypes.Value)
            {
                if (PrewarmScene(rhi, sceneType))
                    warmed++;
            }
        }

        if (backgroundWork != null)
            await backgroundWork.Run(Prewarm).ConfigureAwait(false);
        else
            Prewarm();
        return warmed;
    }

    private static readonly Lazy<Type[]> SceneTypes = new(() => typeof(IRhiScene).Assembly.GetTypes()
        .Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && typeof(IRhiScene).IsAssignableFrom(t)
            && t.GetConstructor(Type.EmptyTypes) != null)
        .OrderBy(t => t.FullName, StringComparer.Ordinal)
        .ToArray());

    private static bool PrewarmScene(IRhi rhi, Type sceneType)
    {
        IRhiScene? scene = null;
        try
        {
            scene = (IRhiScene)Activator.CreateInstance(sceneType)!;
            scene.Initialize(rhi);
            scene.DeInitialize(rhi);
            return true;
        }
        catch (Exception ex)
        {
            RALBENOR.Utils.ClaudeDebugLog.Write($"ScenePipelinePrewarmer {sceneType.Name} {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        finally
        {
            scene?.Dispose();
        }
    }
}
