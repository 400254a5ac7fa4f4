using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Shows;

/// <summary>
/// Every lookup goes through FolderNames.Comparer, so the pin, the last-used name and renames all
/// match shows under the same rule as the folder names.
/// </summary>
public static class StartupShowResolver
{
    /// <summary>
    /// Pick which show to open on launch. startupShowName pins a specific show and wins when
    /// it still exists; otherwise fall back to the last-used show; otherwise the first show.
    /// Returns null only when there are no shows. Keeping this pure (names in, chosen-or-null
    /// out) lets it be tested without touching the filesystem.
    /// </summary>
    public static string Resolve(IReadOnlyList<string> showNames, string startupShowName, string lastShowName)
    {
        if (showNames is null || showNames.Count == 0) return null;
        if (!string.IsNullOrEmpty(startupShowName))
        {
            // Returns the stored spelling from showNames rather than startupShowName, so callers
            // always get a name that exists in the list.
            var pinned = showNames.FirstOrDefault(n => FolderNames.Comparer.Equals(n, startupShowName));
            if (pinned != null) return pinned;
        }
        // A pin naming a show that no longer exists falls through here instead of returning null.
        if (!string.IsNullOrEmpty(lastShowName))
        {
            var last = showNames.FirstOrDefault(n => FolderNames.Comparer.Equals(n, lastShowName));
            if (last != null) return last;
        }
        // With no usable pin or last-used name, list order decides; the result is never null once
        // the list is non-empty.
        return showNames[0];
    }

    /// <summary>
    /// Follow a rename: if the chosen default show was the one just renamed, return the new
    /// name; otherwise the pin is unaffected. Keeps the default pointing at a live show without
    /// the UI having to reason about ordering against SyncShows.
    /// </summary>
    public static string PinAfterRename(string currentPin, string oldName, string newName)
        => FolderNames.Comparer.Equals(currentPin ?? string.Empty, oldName) ? newName : currentPin ?? string.Empty;

    /// <summary>
    /// Clear the pin when the chosen show is deleted, so a stale name can't linger and block
    /// the next resolve.
    /// </summary>
    public static string PinAfterDelete(string currentPin, string deletedName)
        => FolderNames.Comparer.Equals(currentPin ?? string.Empty, deletedName) ? string.Empty : currentPin ?? string.Empty;
}
