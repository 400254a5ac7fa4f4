using System.IO.Compression;
using System.Text.Json;
using RALBENOR.Data;
using RALBENOR.Data.Adapters;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Store;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Utils.Interfaces;

namespace RALBENOR.Services;

/// <summary>
/// Carries the scene variations a show's banks reference inside an exported show archive, and installs them
/// into this computer's library when the show is imported.
/// </summary>
public sealed class ShowArchive : IShowArchive
{
    /// <summary>The scene variations carried in a show, rather than its banks.</summary>
    internal const string VariationsEntryName = "scene-variations.json";

    /// <summary>The folder, under a show's root, holding one thumbnail per carried variation.</summary>
    internal const string ThumbnailsDirectoryName = "scene-thumbnails";

    private readonly IStorageService storage;
    private readonly ISceneVariationLibrary library;
    private readonly IThumbnailStorageService thumbnails;
    private readonly IRalbenorLogger logger;

    public ShowArchive(
        IStorageService storage,
        ISceneVariationLibrary library,
        IThumbnailStorageService thumbnails,
        IRalbenorLogger logger)
    {
        this.storage = storage;
        this.library = library;
        this.thumbnails = thumbnails;
        this.logger = logger;
    }

    /// <summary>
    /// Exports the show and adds every scene variation its banks use, with their thumbnails, to the archive.
    /// </summary>
    public string Export(string showName, string path)
    {
        // The show archive is written before variations are gathered, so a failure in gathering
        // never loses the show itself.
        var saved = storage.ExportShow(showName, path);
        List<SceneVariationStore> variations;
        try
        {
            variations = VariationsFor(showName);
        }
        catch (Exception ex)
        {
            // The show itself is already on disk; log the failure and hand back the archive without variations.
            logger.LogException(ex);
            return saved;
        }

        // With nothing carried, the archive is returned untouched and no variations entry is
        // added.
        if (variations.Count == 0)
            return saved;

        // Update mode reopens the archive the show export just wrote, so the variations sit beside
        // the show under the same root folder.
        using var archive = ZipFile.Open(saved, ZipArchiveMode.Update);
        using (var entry = archive.CreateEntry($"{showName}/{VariationsEntryName}").Open())
        {
            JsonSerializer.Serialize(
                entry,
                new SceneLibrary { SceneVariations = [.. variations] });
        }

        // Index-keyed rather than named, so two variations whose names collapse to the same file name cannot
        // overwrite each other's thumbnail.
        for (var i = 0; i < variations.Count; i++)
        {
            // A variation without a user thumbnail simply gets no file; the index gap is harmless
            // because import looks up each index on its own.
            var source = thumbnails.FindUserThumbnail(variations[i].VariationName);
            if (source is not null)
                archive.CreateEntryFromFile(source, $"{showName}/{ThumbnailsDirectoryName}/{i}.jpg");
        }

        logger.LogInfo(
            $"ShowArchive.Export: '{showName}' carries {variations.Count} scene variation(s): " +
            string.Join(", ", variations.Select(v => v.VariationName)));

        return saved;
    }

    /// <remarks>
    /// Adds the carried variations to this computer's own library. Additive, and never overwriting: a variation
    /// this computer already has is kept as it is.
    /// </remarks>
    public IReadOnlyList<string> InstallSceneVariations(string showName)
    {
        // These paths mirror the entry names used by Export, so the two must change together.
        var showRoot = Path.Combine(AppConstraints.ShowsPath, showName);
        var carried = Path.Combine(showRoot, VariationsEntryName);
        var thumbnailsDirectory = Path.Combine(showRoot, ThumbnailsDirectoryName);
        // A show exported without variations has no carried file and installs nothing.
        if (!File.Exists(carried))
            return Array.Empty<string>();

        IReadOnlyList<SceneVariationStore> variations;
        try
        {
            using var stream = File.OpenRead(carried);
            // A null document or a null list both read as no variations.
            variations = JsonSerializer.Deserialize<SceneLibrary>(stream)?.SceneVariations
                         ?? Array.Empty<SceneVariationStore>();
        }
        catch (JsonException ex)
        {
            // A corrupt variations file should not block an otherwise good show; log it and carry on.
            logger.LogException(ex);
            return Array.Empty<string>();
        }

        // Only the names present before this install are checked, so a carried variation this
        // computer already has never has its thumbnail touched.
        var localThumbnails = new HashSet<string>(
            library.Variations.Select(v => v.VariationName),
            StringComparer.Ordinal);

        for (var i = 0; i < variations.Count; i++)
        {
            // Index i matches the thumbnail Export wrote for the variation at the same position;
            // reordering the list on either side would pair thumbnails with the wrong variations.
            var thumbnail = Path.Combine(thumbnailsDirectory, $"{i}.jpg");
            if (localThumbnails.Contains(variations[i].VariationName))
                continue;

            thumbnails.AddUserThumbnailIfMissing(variations[i].VariationName, thumbnail);
        }

        // Only variations actually added are returned; ones already present are reported later as
        // kept.
        var installed = library.AddMissing(variations).Select(v => v.VariationName).ToList();

        // Removed only once the install has read everything it needed from it.
        File.Delete(carried);
        // The thumbnails folder may be absent when no carried variation had a thumbnail.
        if (Directory.Exists(thumbnailsDirectory))
            Directory.Delete(thumbnailsDirectory, recursive: true);

        // Kept variations are the carried names that AddMissing did not add.
        var kept = variations.Select(v => v.VariationName).Except(installed).ToList();
        logger.LogInfo(
            $"ShowArchive.Install: '{showName}' added {installed.Count} scene variation(s) " +
            $"[{string.Join(", ", installed)}]" +
            (kept.Count > 0
                ? $"; kept this computer's own [{string.Join(", ", kept)}]"
                : string.Empty));

        return installed;
    }

    /// <summary>Every variation a show's banks reference, and no others.</summary>
    /// <remarks>
    /// Banks are read from the saved show on disk.
    /// </remarks>
    private List<SceneVariationStore> VariationsFor(string showName)
    {
        var show = storage.LoadShowState(showName, logger);
        // Both every content state's name and each canvas's selected content name count as
        // references; the ordinal set drops duplicates across banks.
        var names = show.Banks
            .SelectMany(b => b.Programs)
            .SelectMany(p => p.CanvasStates)
            .SelectMany(c => c.ContentStates.Select(s => s.Name).Append(c.SelectedContentName))
            .ToHashSet(StringComparer.Ordinal);

        // Names with no matching variation in the library are silently skipped.
        return
        [
            .. library.Variations.Where(v => names.Contains(v.VariationName)),
        ];
    }
}
