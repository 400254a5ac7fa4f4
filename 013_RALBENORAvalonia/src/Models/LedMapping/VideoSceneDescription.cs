/*
 * Describes a video scene by file path and name, and saves or restores both through a store
 * memento. Whenever a path is given or changed, the name is taken from the file name without its
 * extension. The scene type is always the video scene.
 */
using System.IO;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.Store;

namespace RALBENOR.Avalonia.Models.LedMapping;

public sealed class VideoSceneDescription : ISceneDescription, IMemento<VideoSceneDescriptionStore>
{
    public VideoSceneDescription(VideoSceneDescriptionStore store)
    {
        Guard.IsNotNull(store);
        Name = store.Name;
        FilePath = store.FilePath;
    }

    public VideoSceneDescription(string filePath)
    {
        Guard.IsNotNullOrEmpty(filePath);
        FilePath = filePath;
        Name = Path.GetFileNameWithoutExtension(filePath);
    }

    public string Name { get; private set; }
    public string FilePath { get; private set; }
    /// <summary>
    /// This checks the disk on every read, so it reflects files removed after loading.
    /// </summary>
    public bool IsFileMissing => !File.Exists(FilePath);
    public SceneTypeEnum SceneType => SceneTypeEnum.VideoScene;

    public void UpdateFilePath(string newFilePath)
    {
        Guard.IsNotNullOrEmpty(newFilePath);
        FilePath = newFilePath;
        // Example: a path ending in "intro.mp4" renames the scene to "intro", replacing any name
        // restored earlier.
        Name = Path.GetFileNameWithoutExtension(newFilePath);
    }

    public VideoSceneDescriptionStore CreateMemento()
    {
        return new VideoSceneDescriptionStore
        {
            Name = Name,
            FilePath = FilePath
        };
    }

    public void SetMemento(VideoSceneDescriptionStore state)
    {
        Guard.IsNotNull(state);
        Name = state.Name;
        FilePath = state.FilePath;
    }
}
