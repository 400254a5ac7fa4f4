/*
 * Replaces a collection's entire contents with a single Reset notification instead of one Add
 * event per item, by muting OnCollectionChanged while the contents are rebuilt.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace RALBENOR.Utils;

public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    private bool _suppressCollectionChanged;

    public void ReplaceAll(IEnumerable<T> newItems)
    {
        _suppressCollectionChanged = true;

        try
        {
            // Items is the inner list, so Clear and Add here skip ObservableCollection's per-item
            // events.
            Items.Clear();

            foreach (var item in newItems)
                Items.Add(item);
        }
        finally
        {
            _suppressCollectionChanged = false;
        }

        // Count and the indexer are announced before the Reset, so bindings re-read both.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));

        // 1x بازسازی
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (_suppressCollectionChanged)
            return;

        base.OnCollectionChanged(e);
    }
}
