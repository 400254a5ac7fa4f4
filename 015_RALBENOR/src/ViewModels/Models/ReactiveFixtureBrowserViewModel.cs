/*
 * Filters a live stream of keyed fixture node changes by fuzzy name match and binds the result on
 * the main thread scheduler. ApplyFilter stores the lowered text and pushes a new predicate, which
 * makes every cached node be evaluated again. HasNoSearchResults is always false here.
 */
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using DynamicData.Binding;
using RALBENOR.Data.Fixtures;
using RALBENOR.Utils;

namespace RALBENOR.ViewModels.Models;

/// <summary>
/// DynamicData-backed implementation of <see cref="IFixtureBrowserViewModel"/> for
/// observable caching and filtering of fixture nodes via DynamicData.
/// </summary>
/// <remarks>
/// The primary recommended implementation is <see cref="FixtureBrowserViewModel"/>.
/// </remarks>
public sealed class ReactiveFixtureBrowserViewModel : ReactiveObject, IFixtureBrowserViewModel, IDisposable
{
    private readonly IDisposable _cleanUp;
    private readonly ReadOnlyObservableCollection<Node> _nodes;
    private readonly BehaviorSubject<Func<Node, bool>> _searchFilter;

    public string ModeName { get; }
    public string SearchTitle { get; }
    public string SearchToolTip { get; }

    public IEnumerable<Node> SourceNodes => Nodes;
    public ReadOnlyObservableCollection<Node> Nodes => _nodes;
    public bool HasNoSearchResults => false;

    private string _filter = string.Empty;

    public ReactiveFixtureBrowserViewModel(
        string modeName,
        string searchTitle,
        string searchToolTip,
        IObservable<IChangeSet<Node, string>> nodeChanges)
    {
        ModeName = modeName;
        SearchTitle = searchTitle;
        SearchToolTip = searchToolTip;

        // The subject starts with an accept-all predicate, so every node passes until ApplyFilter
        // runs.
        _searchFilter = new BehaviorSubject<Func<Node, bool>>(_ => true);

        // Bind assigns _nodes while this chain is built. The subscription is kept so that Dispose
        // can end it.
        _cleanUp = nodeChanges
            .Filter(_searchFilter)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out _nodes)
            .Subscribe();
    }

    /// <summary>
    /// A null node name counts as empty, and any positive fuzzy score against the lowered filter
    /// keeps the node.
    /// </summary>
    private bool Filter(Node n)
    {
        if (string.IsNullOrEmpty(_filter))
        {
            return true;
        }

        var lowered = (n.Name ?? string.Empty).ToLowerInvariant();
        return FuzzyMatcher.ScoreWithFallback(_filter.AsSpan(), lowered.AsSpan()) > 0;
    }

    public void ApplyFilter(string? filter)
    {
        _filter = filter?.ToLowerInvariant() ?? string.Empty;
        _searchFilter.OnNext(Filter);
    }

    public void Dispose()
    {
        _cleanUp.Dispose();
        _searchFilter.Dispose();
    }
}
