/*
 * Extends ObservableCollection so a batch of items can be added, replaced, removed or inserted
 * with one burst of change notifications instead of one per item. Each batch method sets
 * _suppressNotification, edits the underlying Items list directly, clears the flag, then raises
 * its own event: one Add event per item for AddRange and a single Reset for the others. The
 * finally blocks reset the flag even when an edit throws, so later single-item changes still
 * notify.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

using CommunityToolkit.Diagnostics;

namespace RALBENOR.Avalonia.Utils
{
  public sealed class RangeObservableCollection<T> : ObservableCollection<T>
  {
    /// <summary>
    /// While true, OnCollectionChanged drops events, including the one that Clear raises inside
    /// ReplaceRange.
    /// </summary>
    private bool _suppressNotification = false;

    public void AddRange(IEnumerable<T> items)
    {
      Guard.IsNotNull(items);
      // The items are copied to a list once, so the sequence is enumerated only once and the Add
      // events can index into the copy.
      var list = items.ToList();
      if (list.Count == 0)
        return;

      try
      {
        _suppressNotification = true;

        CheckReentrancy();
        int startIndex = Count;
        foreach (var item in list)
        {
          Items.Add(item);
        }
        _suppressNotification = false;

        // Events are raised only after every item is in place; e.g. with Count 3 and two new
        // items, handlers get Add at index 3, then at index 4, with both items already present.
        for (int i = 0; i < list.Count; i++)
        {
          OnCollectionChanged(new NotifyCollectionChangedEventArgs(
              NotifyCollectionChangedAction.Add,
              list[i],
              startIndex + i));
        }
      }
      finally
      {
        _suppressNotification = false;
      }
    }

    public void InsertRange(IEnumerable<T> items)
    {
      Guard.IsNotNull(items);
      try
      {
        _suppressNotification = true;

        CheckReentrancy();
        // Items are appended at the end, and listeners get a Reset rather than per-item Add
        // events.
        foreach (var item in items)
        {
          Items.Add(item);
        }
        _suppressNotification = false;

        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
      }
      finally
      {
        _suppressNotification = false;
      }
    }

    public void ReplaceRange(IEnumerable<T> items)
    {
      Guard.IsNotNull(items);
      try
      {
        _suppressNotification = true;

        CheckReentrancy();
        Clear();
        foreach (var item in items)
        {
          Items.Add(item);
        }
        _suppressNotification = false;

        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
      }
      finally
      {
        _suppressNotification = false;
      }
    }

    public void RemoveRange(IEnumerable<T> items)
    {
      Guard.IsNotNull(items);
      var list = items.ToList();
      if (list.Count == 0)
        return;

      try
      {
        _suppressNotification = true;

        CheckReentrancy();
        // Remove drops only the first equal occurrence and ignores items that are not present.
        foreach (var item in list)
        {
          Items.Remove(item);
        }
        _suppressNotification = false;

        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
      }
      finally
      {
        _suppressNotification = false;
      }
    }

    public void InsertRangeAtIndices(IEnumerable<(int index, T item)> indexedItems)
    {
      Guard.IsNotNull(indexedItems);
      var list = indexedItems.ToList();
      if (list.Count == 0)
        return;

      try
      {
        _suppressNotification = true;

        CheckReentrancy();
        foreach (var (index, item) in list)
        {
          // Indices past the end are clamped to Count. Inserts are applied in list order, so each
          // one shifts the positions where later entries land.
          var safeIndex = System.Math.Min(index, Items.Count);
          Items.Insert(safeIndex, item);
        }
        _suppressNotification = false;

        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
      }
      finally
      {
        _suppressNotification = false;
      }
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
      if (!_suppressNotification)
        base.OnCollectionChanged(e);
    }
  }
}
