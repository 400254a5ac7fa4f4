using ReactiveUI;
using System.Collections.ObjectModel;
using RALBENOR.Data.Fixtures;
using RALBENOR.Utils;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Models;

/// <summary>
/// In-memory view model that lets users browse, search, and filter a static collection
/// of fixture nodes without DynamicData observable caching.
/// </summary>
/// <remarks>
/// This is the default, recommended implementation for fixture browsing. The view
/// collection is rebuilt in full on every filter change.
/// </remarks>
public sealed partial class FixtureBrowserViewModel : ReactiveObject, IFixtureBrowserViewModel
{
    /// <summary>
    /// Materialised once so indexes line up with _loweredNames; a lazy enumerable passed in is not
    /// enumerated again by the filter.
    /// </summary>
    private readonly Node[] _sourceNodesArray;

    /// <summary>
    /// Pre-lowered node names, parallel to <see cref="_sourceNodesArray"/>. Computed once at
    /// construction so filter keystrokes don't re-ToLowerInvariant every name on every pass.
    /// </summary>
    private readonly string[] _loweredNames;

    private readonly IEnumerable<Node> _sourceNodes;

    public string ModeName { get; }
    public string SearchTitle { get; }
    public string SearchToolTip { get; }

    public IEnumerable<Node> SourceNodes => _sourceNodes;

    private string _filter = string.Empty;

    public FixtureBrowserViewModel(
        string modeName,
        string searchTitle,
        string searchToolTip,
        IEnumerable<Node> nodes)
    {
        _sourceNodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
        ModeName = modeName ?? throw new ArgumentNullException(nameof(modeName));
        SearchTitle = searchTitle ?? throw new ArgumentNullException(nameof(searchTitle));
        SearchToolTip = searchToolTip ?? throw new ArgumentNullException(nameof(searchToolTip));

        // An array passed in is used as is, so the nodes are the caller's own instances and header
        // flags set here show on them.
        _sourceNodesArray = nodes as Node[] ?? nodes.ToArray();

        _loweredNames = new string[_sourceNodesArray.Length];
        for (var i = 0; i < _sourceNodesArray.Length; i++)
        {
            // A null name becomes empty, so the node can never match a non-empty filter yet keeps
            // its slot in the parallel array.
            _loweredNames[i] = (_sourceNodesArray[i].Name ?? string.Empty).ToLowerInvariant();
        }

        // The fixture list itself never changes after construction. Only ApplyFilter
        // rebuilds the view collection.
        ApplyGroupHeaders(_sourceNodesArray, isFiltered: false);
        Nodes = new ReadOnlyObservableCollection<Node>(new ObservableCollection<Node>(_sourceNodesArray));
    }

    /// <summary>
    /// Sets the group-header flags. States are reset first so repeated calls are idempotent.
    /// In a filtered view no headers are shown. Otherwise, when the list starts with free
    /// (active) fixtures followed by premium ones, the first fixture shows a header carrying
    /// the count of free fixtures and the first premium node is flagged GroupHeaderIsPremium
    /// so its header renders as the "Premium" divider.
    /// </summary>
    private void ApplyGroupHeaders(IReadOnlyList<Node> display, bool isFiltered)
    {
        // Flags are cleared on every source node, not only the displayed ones, because a node
        // dropped from the view may still carry a header from an earlier pass.
        for (var i = 0; i < _sourceNodesArray.Length; i++)
        {
            _sourceNodesArray[i].ShowGroupHeader = false;
            _sourceNodesArray[i].GroupHeaderIsPremium = false;
            _sourceNodesArray[i].GroupHeaderCount = string.Empty;
        }

        // With no nodes there is nothing to flag, and a filtered view shows no headers at all.
        if (isFiltered || display.Count == 0)
        {
            return;
        }

        var premiumIndex = -1;
        for (var i = 0; i < display.Count; i++)
        {
            if (!display[i].Active)
            {
                premiumIndex = i;
                break;
            }
        }

        // Index 0 means the list opens with premium fixtures, so there is no free group to count.
        if (premiumIndex <= 0)
        {
            // Either no premium fixtures, or the first fixture is already premium.
            return;
        }

        // The count is the index of the first premium node; for example, three free fixtures then
        // premium ones gives a header count of "3" on the first node.
        display[0].GroupHeaderCount = premiumIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        display[0].ShowGroupHeader = true;
        // The premium boundary comes from the first inactive node; any active node after it is
        // still counted under the premium divider.
        display[premiumIndex].ShowGroupHeader = true;
        display[premiumIndex].GroupHeaderIsPremium = true;
    }

    public void ApplyFilter(string? filter)
    {
        // Lowered to match _loweredNames so the comparison is case-insensitive on both sides.
        _filter = filter?.ToLowerInvariant() ?? string.Empty;

        ObservableCollection<Node> display;

        if (string.IsNullOrEmpty(_filter))
        {
            display = new ObservableCollection<Node>(_sourceNodesArray);
        }
        else
        {
            var filterSpan = _filter.AsSpan();

            // Score every node once, then order by score descending.
            var scored = new List<(Node Node, int Score)>();
            for (var i = 0; i < _sourceNodesArray.Length; i++)
            {
                var score = FuzzyMatcher.ScoreWithFallback(filterSpan, _loweredNames[i].AsSpan());
                // A score of zero or less means no match, and the node is left out.
                if (score > 0)
                {
                    scored.Add((_sourceNodesArray[i], score));
                }
            }

            // List.Sort is not stable, so nodes with equal scores may come out in any order.
            scored.Sort(static (a, b) => b.Score.CompareTo(a.Score));

            var matching = new List<Node>(scored.Count);
            for (var i = 0; i < scored.Count; i++)
            {
                matching.Add(scored[i].Node);
            }

            display = new ObservableCollection<Node>(matching);
        }

        ApplyGroupHeaders(display, isFiltered: !string.IsNullOrEmpty(_filter));
        // Set only for a non-empty filter, so an empty source list shows no "no results" message.
        HasNoSearchResults = !string.IsNullOrEmpty(_filter) && display.Count == 0;
        // A new collection replaces Nodes on each call rather than being edited in place, so
        // bindings see one property change.
        Nodes = new ReadOnlyObservableCollection<Node>(display);
    }

    [Reactive] private ReadOnlyObservableCollection<Node> _nodes;

    [Reactive] private bool _hasNoSearchResults;
}
