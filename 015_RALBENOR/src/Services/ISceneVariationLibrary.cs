using System;
using System.Collections.Generic;
using RALBENOR.Data.Models.Store;

namespace RALBENOR.Services;

/// <summary>
/// The set of <see cref="SceneVariationStore"/> entries this install knows about
/// (its local disk library). Created by dependency injection as the one shared
/// instance, and adds to it via <see cref="AddMissing"/> when a show from another
/// machine brings variations not already present locally.
/// </summary>
public interface ISceneVariationLibrary
{
    /// <summary>
    /// Snapshot of the local library. AddMissing adds to it and raises Added.
    /// </summary>
    IReadOnlyList<SceneVariationStore> Variations { get; }

    /// <summary>
    /// Adds the variations from <paramref name="variations"/> whose <c>SceneName</c>
    /// matches no existing entry (case-insensitive). Returns the variations actually
    /// added — the caller downloads their thumbnails — and marks <see cref="Variations"/>
    /// changed when it returned any.
    /// </summary>
    IReadOnlyList<SceneVariationStore> AddMissing(IEnumerable<SceneVariationStore> variations);

    /// <summary>
    /// Raised with the variations newly added by <see cref="AddMissing"/> — only when
    /// it added any, so a library that already matched raises nothing. LedMapping
    /// subscribes to refresh its pickers and replace the fallback thumbnails.
    /// </summary>
    event Action<IReadOnlyList<SceneVariationStore>>? Added;
}
