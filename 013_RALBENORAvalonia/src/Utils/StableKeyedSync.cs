using System;
using System.Collections.Generic;

namespace RALBENOR.Avalonia.Utils
{
    public static class StableKeyedSync
    {
        /// <summary>
        /// Repairs <paramref name="target"/> in place so it holds exactly one view-model
        /// per item in <paramref name="source"/>, matched by key — without ever removing
        /// and re-adding a view-model whose key survives.
        ///
        /// Reusing (not recreating) a view-model means a change to its fields flows
        /// through the existing bindings onto the same live control, so an in-progress
        /// interaction with that control is not interrupted.
        ///
        /// Reordering is deliberately out of scope: surviving entries keep their position
        /// and new keys are appended at the end. This handles entries appearing,
        /// disappearing, or having their in-place fields updated.
        /// </summary>
        public static void Sync<TKey, TVm, TSource>(
            IList<TVm> target,
            IEnumerable<TSource> source,
            Func<TVm, TKey> targetKeySelector,
            Func<TSource, TKey> sourceKeySelector,
            Func<TSource, TVm> factory,
            Action<TVm, TSource> updater)
            where TKey : notnull
        {
            // All arguments are checked before anything is touched, so a null argument never
            // leaves target half-synced.
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(targetKeySelector);
            ArgumentNullException.ThrowIfNull(sourceKeySelector);
            ArgumentNullException.ThrowIfNull(factory);
            ArgumentNullException.ThrowIfNull(updater);

            var sourceByKey = new Dictionary<TKey, TSource>();
            foreach (var s in source)
            {
                // If the source has duplicate keys, the last one wins and the earlier ones are
                // ignored.
                sourceByKey[sourceKeySelector(s)] = s;
            }

            // Walk backwards so RemoveAt() below doesn't shift the indexes we're about
            // to visit.
            for (int i = target.Count - 1; i >= 0; i--)
            {
                var key = targetKeySelector(target[i]);
                if (sourceByKey.TryGetValue(key, out var s))
                {
                    updater(target[i], s);
                    // Removing the matched key means a duplicate key earlier in target then finds
                    // nothing and is removed. Because the walk runs backwards, the last-positioned
                    // duplicate is the one kept.
                    sourceByKey.Remove(key);
                }
                else
                {
                    target.RemoveAt(i);
                }
            }

            // Anything left in sourceByKey had no surviving match above — a brand-new
            // key.
            foreach (var s in sourceByKey.Values)
            {
                // New keys are appended in dictionary enumeration order, which is not guaranteed
                // to follow source order.
                target.Add(factory(s));
            }
        }
    }
}
