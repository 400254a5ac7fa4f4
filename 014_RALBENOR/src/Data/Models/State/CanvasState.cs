using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Models.LedMapping;
using System.Collections.Immutable;
using static RALBENOR.Utils.Utils;
namespace RALBENOR.Data.Models.State;

// A single LED canvas and its content and display settings.
// Scene parameters are kept per scene in ContentStates.
public sealed record CanvasState
{
    public const string DefaultCanvasName = "Canvas 1";

    // A new active canvas with the first free default name, ordered after the existing ones.
    public static CanvasState AddedTo(IReadOnlyCollection<CanvasState> existing, String sceneName)
    {
        ArgumentNullException.ThrowIfNull(existing);
        HashSet<String> taken = existing.Select(x => x.Name).ToHashSet(StringComparer.Ordinal);
        Int32 next = 1;
        while (taken.Contains($"{DefaultCanvasName.Split(' ')[0]} {next}")) next++;
        return new CanvasState
        {
            Name = $"{DefaultCanvasName.Split(' ')[0]} {next}",
            Order = existing.Count is 0 ? 0 : existing.Max(x => x.Order) + 1,
            IsActive = true,
            SelectedContentName = sceneName
        };
    }

    public Guid Id { get; init; }
    public int Order { get; init; }
    public string Name { get; init; }
    public bool IsActive { get; init; }
    public bool IsPaused { get; init; }
    public double ContentElapsedTime { get; init; }
    public string SelectedContentName { get; init; }
    public ImmutableListWithValueSemantics<CanvasContentState> ContentStates { get; init; }

    // What this canvas shows now: the named scene, else the first of the library.
    public ISceneDescription SceneIn(IEnumerable<ISceneDescription> library)
    {
        ArgumentNullException.ThrowIfNull(library);
        ISceneDescription? first = null;
        foreach (ISceneDescription scene in library)
        {
            // Remembers the first scene so it can be returned when no name matches.
            first ??= scene;
            if (scene.Name == SelectedContentName) return scene;
        }
        return first!;
    }

    // The kept parameters of a scene here (null when none are kept).
    public CanvasContentState? SavedContentOf(ISceneDescription scene) =>
        scene is null ? null : ContentStates.FirstOrDefault(x => x.Name == scene.Name);

    public double LedSquareSize { get; init; }
    public uint GridColumns { get; init; }
    public uint GridRows { get; init; }
    public double PreviewOpacity { get; init; }
    public int ColorMode { get; init; }
    public uint PixelBorderColor { get; init; }
    public ImmutableListWithValueSemantics<FixtureLedMappingState> FixtureMappings { get; init; }

    // True when this canvas differs from the stored one only by filled-in defaults:
    // the default scene selected where none was stored, and contents appended whose names the stored canvas lacks.
    public Boolean OnlyFillsDefaultsOf(CanvasState? stored, String defaultSceneName)
    {
        // Throws despite the nullable parameter, so callers must pass a stored canvas.
        ArgumentNullException.ThrowIfNull(stored);
        Boolean sameView = SelectedContentName == stored.SelectedContentName ||
            String.IsNullOrEmpty(stored.SelectedContentName) && SelectedContentName == defaultSceneName;
        Int32 contents = stored.ContentStates.Count;
        // Stored contents must be an exact prefix in the same order; only the added tail may
        // differ.
        Boolean sameContent = ContentStates.Count >= contents &&
            ContentStates.Take(contents).SequenceEqual(stored.ContentStates) &&
            ContentStates.Skip(contents).All(x => stored.ContentStates.All(s => s.Name != x.Name));
        // Copies the stored view and contents back so record equality checks every other field, Id
        // included.
        return sameView && sameContent && (this with { SelectedContentName = stored.SelectedContentName, ContentStates = stored.ContentStates }) == stored;
    }

    public CanvasState()
    {
        // Each new canvas gets its own Id, so only a copy of a stored canvas can equal it.
        Id = Guid.NewGuid();
        Name = DefaultCanvasName;
        SelectedContentName = String.Empty;
        ContentStates = new ImmutableListWithValueSemantics<CanvasContentState>();
        LedSquareSize = 20.0;
        GridColumns = 4;
        GridRows = 4;
        PreviewOpacity = 1.0;
        PixelBorderColor = 0xFF30A7EC; // ARGB blue
        FixtureMappings = new ImmutableListWithValueSemantics<FixtureLedMappingState>();
    }
}
