/*
 * Stores scene variations in the app settings and appends only those whose names are not already
 * present. Subscribers to Added receive just the batch that was appended, and AddMissing returns
 * the same batch.
 */
using RALBENOR.Data;
using RALBENOR.Data.Models.Store;

namespace RALBENOR.Services;

public sealed class SceneVariationLibrary(IAppSettings appSettings) : ISceneVariationLibrary
{
    private readonly IAppSettings _appSettings = appSettings;

    private Action<IReadOnlyList<SceneVariationStore>>? _added;

    public IReadOnlyList<SceneVariationStore> Variations => _appSettings.SceneVariations;

    public event Action<IReadOnlyList<SceneVariationStore>>? Added
    {
        add => _added += value;
        remove => _added -= value;
    }

    public IReadOnlyList<SceneVariationStore> AddMissing(IEnumerable<SceneVariationStore> variations)
    {
        var existingNames = new HashSet<string>(
            _appSettings.SceneVariations.Select(v => v.VariationName),
            StringComparer.Ordinal);

        // existingNames.Add both checks for and records a name, so duplicates are dropped against
        // stored variations and within the incoming batch alike, and the first one wins. With
        // stored {A} and incoming A, B, B, only one B is added. Null or empty names are skipped.
        var toAdd = variations
            .Where(v => !string.IsNullOrEmpty(v.VariationName) && existingNames.Add(v.VariationName))
            .ToList();

        // An empty result returns before settings are written or Added is raised.
        if (toAdd.Count == 0) return toAdd;

        // A new combined list is built and assigned back rather than mutating the stored one.
        _appSettings.SceneVariations = [.._appSettings.SceneVariations, .. toAdd];
        _added?.Invoke(toAdd);
        return toAdd;
    }
}
