using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Outputs;
using RALBENOR.Selectors;
using RALBENOR.Utils;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace RALBENOR.ViewModels.Controls.LedMapping;

/// <summary>
/// A single LED canvas. Client view model — the authoritative state lives in ShowState. This VM
/// is the bindable projection; <see cref="CreateMemento"/>/<see cref="SetMemento"/> translate
/// in/out for the store recorder.
/// </summary>
public sealed partial class CanvasViewModel : ReactiveObject, ICanvasViewModel, IMemento<CanvasState>, IDisposable
{
    /// <summary>
    /// Upper bound on canvases per program; no check against it is made in this class.
    /// </summary>
    public const int MaxCanvasesPerProgram = 16;

    [ReactiveUI.SourceGenerators.Reactive]
    private string _name = "Canvas 1";

    /// <summary>
    /// Stable canvas id. Kept mutable so <see cref="SetMemento"/> can adopt a persisted id.
    /// </summary>
    public Guid Id { get; private set; } = Guid.NewGuid();

    [Reactive] private int _order;
    [Reactive] private bool _isActive;
    [Reactive] private bool _isRenaming;

    [ReactiveUI.SourceGenerators.Reactive]
    private string _editingName = string.Empty;

    [Reactive] private double _ledSquareSize = 20;
    [Reactive] private uint _gridColumns = 4;
    [Reactive] private uint _gridRows = 4;

    [ReactiveUI.SourceGenerators.Reactive]
    private string _selectedContentName = string.Empty;

    /// <summary>
    /// Render-registry id of this canvas. Kept stable across shell swaps (the shell stack + egress
    /// caches are keyed on it), while content edits rebind <see cref="Id"/> to the new edit state.
    /// </summary>
    [ReactiveUI.SourceGenerators.Reactive]
    private string _renderCanvasId;

    [Reactive] private ISceneDescription? _selectedScene;
    [Reactive] private bool _isPaused;
    [Reactive] private double _contentElapsedTime;
    [Reactive] private double _previewOpacity = 1.0;

    private readonly CompositeDisposable _disposable = new();
    private readonly IConfigurationStore? _configStore;
    private readonly IMutationDispatcher? _dispatcher;

    /// <summary>
    /// Render-side state for this canvas and its LED-map output source. Set by the render tier;
    /// null until then.
    /// </summary>
    internal CanvasRenderState? RenderState { get; set; }
    internal LedMappingOutput?  LedMappingOutput { get; set; }

    public CanvasViewModel(IConfigurationStore? configStore = null, IMutationDispatcher? dispatcher = null)
    {
        _configStore = configStore;
        _dispatcher  = dispatcher;
    }

    /// <param name="configStore">
    /// Store read for the current canvas state. Null for a memento-only instance.
    /// </param>
    /// <param name="dispatcher">
    /// Enqueues client intents (<c>SetCanvasContentParameters</c>).
    /// </param>
    public CanvasViewModel(CanvasState state, IConfigurationStore? configStore = null, IMutationDispatcher? dispatcher = null)
        : this(configStore, dispatcher)
    {
        SetMemento(state);
    }

    /// <summary>
    /// Switches this view model to a new editing state (new Guid) while preserving the original
    /// render identity. The <see cref="RenderCanvasId"/> stays stable.
    /// </summary>
    public void RebindTo(CanvasState newState)
    {
        // Only Id and the fields copied by SetMemento change; RenderCanvasId, RenderState and
        // LedMappingOutput stay as they were.
        Guard.IsNotNull(newState);

        var oldId = Id;
        var oldName = Name;
        ClaudeDebugLog.Write($"[CanvasVM.RebindTo] oldId={oldId} → newId={newState.Id} oldName='{oldName}' newName='{newState.Name}' renderId={RenderCanvasId}");

        SetMemento(newState);
    }

    /// <summary>
    /// Whether a fixture is currently visible in this canvas (i.e. contributes to the LED mapping).
    /// </summary>
    public bool IsFixtureVisible(Guid fixtureInstanceId)
    {
        var stored = GetCanvasStateFromStore();
        // Returns false when there is no store or the canvas is not yet present in the current
        // state.
        return stored?.FixtureMappings.Any(m => m.FixtureInstanceId == fixtureInstanceId) == true;
    }

    /// <summary>
    /// Returns the set of fixture instance IDs that are mapped (visible) in this canvas.
    /// </summary>
    public IEnumerable<Guid> GetMappedFixtureIds()
    {
        var stored = GetCanvasStateFromStore();
        // An empty sequence, never null, when the canvas cannot be found in the store.
        return stored?.FixtureMappings.Select(m => m.FixtureInstanceId) ?? [];
    }

    /// <summary>
    /// Dispatches a content-parameter save for this canvas. Called from the content VM on
    /// settings-changed.
    /// </summary>
    public void SaveContentParameters(string contentName, IEnumerable<LedMappingSceneParameterState> parameters)
    {
        // Nothing is dispatched without a store, even when a dispatcher is present.
        if (string.IsNullOrEmpty(contentName)) return;
        if (_configStore is null) return;

        var savedContent = new CanvasContentState
        {
            Name = contentName,
            Parameters = ImmutableList.ToImmutableList(parameters).WithValueSemantics()
        };
        // The store is not updated directly; it changes only when the dispatched intent is
        // applied, so an immediate restore may still return the old parameters.
        _dispatcher?.Dispatch(new SetCanvasContentParameters(Id, contentName, savedContent));
    }

    /// <summary>
    /// Restores the saved parameters for this content from the store, or null if none saved.
    /// </summary>
    public CanvasContentState? RestoreContentParameters(string contentName)
    {
        if (string.IsNullOrEmpty(contentName)) return null;
        var stored = GetCanvasStateFromStore();
        if (stored is null) return null;
        // The first content state with a matching name wins, and a missing name returns null.
        return stored.ContentStates.FirstOrDefault(cs => cs.Name == contentName);
    }

    /// <summary>
    /// Reads the current CanvasState from the store for this canvas.
    /// </summary>
    private CanvasState? GetCanvasStateFromStore()
    {
        // The lookup goes by the current Id, so after RebindTo this reads the new edit state.
        var currentState = _configStore?.Current;
        return currentState is null ? null : ShowSelectors.GetCanvasById(currentState, Id);
    }

    public void SetMemento(CanvasState state)
    {
        Guard.IsNotNull(state);

        // Id is set first so any handler reacting to the later property changes already sees the
        // new canvas identity.
        Id                   = state.Id;
        Name                 = state.Name;
        Order                = state.Order;
        IsActive             = state.IsActive;
        IsPaused             = state.IsPaused;
        ContentElapsedTime   = state.ContentElapsedTime;
        LedSquareSize        = state.LedSquareSize;
        GridColumns          = state.GridColumns;
        GridRows             = state.GridRows;
        PreviewOpacity       = state.PreviewOpacity;
    }

    public CanvasState CreateMemento()
    {
        // With a store, the stored state is the source of truth and only the elapsed time comes
        // from this instance, since playback time advances locally without being written to the
        // store.
        if (_configStore is not null)
        {
            var stored = _configStore.Current.ActiveCanvases
                .FirstOrDefault(m => m.Id == Id);
            if (stored is not null)
            {
                // Name, grid and other edits made only on this instance are dropped when a stored
                // state exists.
                return stored with { ContentElapsedTime = ContentElapsedTime };
            }
        }

        // Without a store or a stored match, the state is rebuilt from the bound properties alone,
        // so content states and fixture mappings are left at their defaults.
        return new CanvasState
        {
            Id                   = Id,
            Name                 = Name,
            Order                = Order,
            IsActive             = IsActive,
            IsPaused             = IsPaused,
            ContentElapsedTime   = ContentElapsedTime,
            LedSquareSize        = LedSquareSize,
            GridColumns          = GridColumns,
            GridRows             = GridRows,
            PreviewOpacity       = PreviewOpacity
        };
    }

    /// <summary>
    /// Releases component resources owned by this instance.
    /// </summary>
    public void Dispose()
    {
        // The output reference is cleared without disposing it, since the render tier owns it.
        LedMappingOutput = null;
        _disposable.Dispose();
    }
}
