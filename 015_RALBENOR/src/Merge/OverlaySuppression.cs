/*
 * Removes items whose fader id has a live-automation bind of the requested kind, and hands back
 * the input untouched when the layer has no binds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Merge
{
    public static class OverlaySuppression
    {
        public static IEnumerable<T> Filter<T>(
            IReadOnlyList<T> items,
            LiveAutomationLayer layer,
            LiveAutomationKind kind,
            Func<T, Guid> faderId)
        {
            // The same list instance is returned, not a copy.
            if (layer.Binds.Count == 0)
                return items;

            return FilterCore(items, layer, kind, faderId);
        }

        private static IEnumerable<T> FilterCore<T>(
            IReadOnlyList<T> items,
            LiveAutomationLayer layer,
            LiveAutomationKind kind,
            Func<T, Guid> faderId)
        {
            // Lazy: the list and binds are read when the result is enumerated.
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (IsSuppressed(layer, faderId(item), kind))
                    continue;
                yield return item;
            }
        }

        internal static bool IsSuppressed(LiveAutomationLayer layer, Guid faderId, LiveAutomationKind kind)
        {
            // Each item is checked with a linear scan over all binds.
            return layer.Binds.Any(b => b.FaderId == faderId && b.Entry.Kind == kind);
        }
    }
}
