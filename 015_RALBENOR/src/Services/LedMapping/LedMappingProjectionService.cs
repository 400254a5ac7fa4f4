using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Rendering.Services;

namespace RALBENOR.Services.LedMapping;

/// <summary>
/// Per-show projection lifecycle plus the headless renderer wiring, one object: at
/// attach it eagerly builds the single current projection and keeps it alive; at detach
/// it disposes it. Beside the projection it owns the renderer lifecycle — pixel-index
/// publication to <see cref="IMultiCanvasRenderService.SetPixelIndex"/>, LED-array
/// publication and unpublication through the projection's rebuild events, and
/// <c>UnpublishAll</c> at detach.
/// </summary>
public sealed class LedMappingProjectionService : IShowSessionParticipant
{
    private readonly IConfigurationStore _configStore;
    private readonly IFixtureStore _fixtureStore;
    private readonly IFixturePresenterCache _presenterCache;
    private readonly LedPixelStore _editor;
    private readonly LedPixelIndex _pixelIndex;
    private readonly IMultiCanvasRenderService _renderer;
    private readonly IScheduler _scheduler;

    public LedMappingProjectionService(
        IConfigurationStore configStore,
        IFixtureStore fixtureStore,
        IFixturePresenterCache presenterCache,
        LedPixelStore editor,
        LedPixelIndex pixelIndex,
        IMultiCanvasRenderService renderer,
        IScheduler scheduler)
    {
        _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        _fixtureStore = fixtureStore ?? throw new ArgumentNullException(nameof(fixtureStore));
        _presenterCache = presenterCache ?? throw new ArgumentNullException(nameof(presenterCache));
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        _pixelIndex = pixelIndex ?? throw new ArgumentNullException(nameof(pixelIndex));
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));

        // The renderer gets the pixel index once per service, not per show; the same index
        // instance is handed to every projection built at attach.
        _renderer.SetPixelIndex(_pixelIndex.Pixels);
    }

    /// <summary>
    /// The current per-show projection: created eagerly at attach and disposed at detach.
    /// <see langword="null"/> outside a show.
    /// </summary>
    public CanvasFixtureProjection? Projection { get; private set; }

    /// <inheritdoc />
    public ShowSessionPhase Phase => ShowSessionPhase.DataProjections;

    /// <inheritdoc />
    public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
    {
        var selection = Observable.FromEvent<FixtureSelectionChangedEventArgs>(
            handler => _presenterCache.SelectionChanged += handler,
            handler => _presenterCache.SelectionChanged -= handler)
            .Select(_ => Unit.Default);
        var projection = new CanvasFixtureProjection(
            _configStore.StateChanged,
            _fixtureStore.StateChanged,
            _presenterCache,
            selection,
            _editor,
            _pixelIndex.Pixels,
            _scheduler);
        var arrays = new CanvasArrayPublisher(projection, _renderer);

        // Subscribed before Prime so no rebuild raised after priming is missed; the subscription
        // ends with the session lifetime.
        projection.Changed.Subscribe(arrays.OnProjectionChanged).DisposeWith(sessionLifetime);

        // Publishes every canvas the projection already holds, since the projection was built
        // eagerly and raised no change for its initial state.
        arrays.Prime();

        Projection = projection;

        // Detach order: clear the property only if no later attach replaced it, dispose the
        // projection so no further changes arrive, then unpublish everything this publisher put on
        // the renderer.
        Disposable.Create(() =>
        {
            if (ReferenceEquals(Projection, projection))
            {
                Projection = null;
            }

            projection.Dispose();
            arrays.UnpublishAll();
        }).DisposeWith(sessionLifetime);
    }

    /// <summary>
    /// Turns the projection's rebuild event into renderer calls: remembers which canvas ids
    /// it published the renderer, unpublishes removed ones, and (re)publishes rebuilt ones
    /// and the edited canvas — also under <see cref="ProjectionChange.SelectionOnly"/>.
    /// </summary>
    private sealed class CanvasArrayPublisher
    {
        private readonly CanvasFixtureProjection _projection;
        private readonly IMultiCanvasRenderService _renderer;

        // Ids this projection has published the renderer — the unpublish authority.
        private readonly System.Collections.Generic.HashSet<Guid> _publishedCanvasIds = new();

        // Editor canvas at the last apply.
        private Guid? _lastEditorCanvasId;

        public CanvasArrayPublisher(CanvasFixtureProjection projection,
            IMultiCanvasRenderService renderer)
        {
            _projection = projection;
            _renderer = renderer;
        }

        public void OnProjectionChanged(ProjectionChange change)
        {
            foreach (var id in change.RemovedCanvasIds)
            {
                // Dropped from the set so UnpublishAll at detach does not unpublish it a second
                // time.
                _publishedCanvasIds.Remove(id);
                _renderer.UnpublishCanvasPixels(id);
            }

            // On editor rebuilds and selection-only changes, republish the editor canvas
            // and the canvas that was the editor before, if it changed.
            var toPublish = new System.Collections.Generic.HashSet<Guid>(change.RebuiltCanvasIds);
            // A selection-only change rebuilds no canvas array, yet the editor canvas carries the
            // Selected bits, so it still has to be republished.
            if (change.EditorRebuilt || change.SelectionOnly)
            {
                if (_projection.EditorCanvasId is { } editorId)
                {
                    toPublish.Add(editorId);
                }

                // When the editor moves to another canvas, the old one is republished so the
                // renderer shows its own array again instead of the editor store.
                if (_lastEditorCanvasId is { } lastId && lastId != _projection.EditorCanvasId)
                {
                    toPublish.Add(lastId);
                }
            }

            foreach (var id in toPublish)
            {
                Publish(id);
            }

            // Recorded after publishing so the next change can tell whether the editor canvas
            // moved.
            _lastEditorCanvasId = _projection.EditorCanvasId;
        }

        /// <summary>
        /// Initial whole-set publish at attach.
        /// </summary>
        public void Prime()
        {
            foreach (var id in _projection.CanvasArrays.Keys)
            {
                Publish(id);
            }

            // Seeds the editor-canvas comparison so the first change does not republish a canvas
            // that was never the editor.
            _lastEditorCanvasId = _projection.EditorCanvasId;
        }

        public void UnpublishAll()
        {
            foreach (var id in _publishedCanvasIds)
            {
                _renderer.UnpublishCanvasPixels(id);
            }

            _publishedCanvasIds.Clear();
        }

        private void Publish(Guid canvasId)
        {
            // The editor canvas publishes from the projection's editor store.
            LedPixelStore store;
            // The editor canvas takes precedence over its array in CanvasArrays, so edits and
            // selection reach the renderer.
            if (_projection.EditorCanvasId is { } editorId && canvasId == editorId)
            {
                store = _projection.Editor;
            }
            else if (!_projection.CanvasArrays.TryGetValue(canvasId, out store!))
            {
                // Ids with neither the editor nor an array are skipped and not recorded, so
                // UnpublishAll never touches them.
                return;
            }

            // Recorded before publishing; only ids recorded here are unpublished later.
            _publishedCanvasIds.Add(canvasId);
            _renderer.PublishCanvasPixels(canvasId, store);
        }
    }
}
