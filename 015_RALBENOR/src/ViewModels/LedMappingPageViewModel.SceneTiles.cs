using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Utils.Analytics;
using RALBENOR.ViewModels.Controls.LedMapping;
using ReactiveUI;

namespace RALBENOR.ViewModels;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;

/// <summary>
/// LED mapping page of the application
/// </summary>
public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, Utils.LedMapping.IAddStripAssistant, Show.IGroupMultiSelectActions, Data.Services.IShowSessionParticipant
{
    /// <summary>
    /// Builds an array of SceneKnobViewModels from a list of LedMappingSceneParameterState.
    /// Passing null gives default-valued knobs; passing the scene's saved states restores stored settings.
    /// <paramref name="defaultValueOverrides"/> — optional per-name slider default
    /// overrides supplied by a Scene Variation. When a scene knob name is
    /// present, its value is used as the default value of the new knob.
    /// </summary>
    private SceneKnobViewModel[] BuildSceneParams(
        IReadOnlyList<Data.Models.State.LedMappingSceneParameterState>? savedParams,
        object? scene,
        Dictionary<string, byte>? defaultValueOverrides = null)
    {
        var sceneKnobs    = Rendering.Scenes.SceneKnobReflector.Enumerate(scene);
        var sceneParams   = new List<SceneKnobViewModel>(sceneKnobs.Count);
        var morphCanvasId = (ActiveCanvas as Controls.LedMapping.CanvasViewModel)?.RenderCanvasId;
        // If the active canvas has a morph in flight, saved values are restored to the UI only, so
        // the running transition is not disturbed.
        var morphInFlight = !string.IsNullOrEmpty(morphCanvasId) &&
                            (_multiCanvasRenderService?.IsTransitionInFlight(morphCanvasId!) ?? false);

        Breadcrumbs.Drop(
            "UI",
            "BuildSceneParams.MorphCheck",
            $"morphCanvasId={(string.IsNullOrEmpty(morphCanvasId) ? "<null>" : morphCanvasId[..Math.Min(8, morphCanvasId.Length)])} " +
            $"inFlight={morphInFlight}");

        foreach (var knob in sceneKnobs)
        {
            // A null savedParam means this knob has no stored state and keeps its defaults.
            var savedParam = _sceneParameterSelector.Select(savedParams, knob.Name);
            var knobVm = new SceneKnobViewModel(knob, Localization, AudioTriggers);

            // Per-variation slider default override applies BEFORE the stored-value restore.
            if (defaultValueOverrides is not null &&
                defaultValueOverrides.TryGetValue(knob.Name, out var overrideVal))
            {
                // This runs before the saved-value restore, so a stored value, when present, wins
                // over the variation's default.
                knobVm.OverrideDefaultValue(overrideVal);
            }

            // A knob the show holds no value for takes its default, not what the running scene
            // shows (a revert keeps the scene's source, with the discarded values in it).
            if ((savedParam?.Value ?? knobVm.DefaultValue) is { } savedValue)
            {
                try
                {
                    // SetUiValueOnly updates the display; setting Value would apply the value like
                    // a normal edit.
                    if (morphInFlight)
                    {
                        // Morph in flight: update the UI value only.
                        knobVm.SetUiValueOnly(savedValue);
                    }
                    else
                    {
                        knobVm.Value = savedValue;
                    }
                }
                catch { }
            }

            if (savedParam != null)
            {
                knobVm.OscillatorFunc = savedParam.OscillatorFunc;
                // When func != 0 (oscillator is/was active), always restore speed/level/shape
                // so the UI reflects what's running. For func == 0, only restore when non-zero
                // to avoid overwriting a sensible sceneVariation default with stale zeroes.
                bool oscActive = savedParam.OscillatorFunc != 0;
                // Example: with func 0 and speed 0 stored, speed keeps the variation default. With
                // func 0 and speed 40 stored, speed becomes 40.
                if (oscActive || savedParam.OscillatorSpeed != 0) knobVm.OscillatorSpeed = savedParam.OscillatorSpeed;
                if (oscActive || savedParam.OscillatorAmount != 0) knobVm.OscillatorAmount = savedParam.OscillatorAmount;
                if (oscActive || savedParam.OscillatorShape != 0) knobVm.OscillatorShape = savedParam.OscillatorShape;
                // Phase and the audio and DMX settings are restored as stored, even when they are
                // zero.
                knobVm.OscillatorPhase = savedParam.OscillatorPhase;
                knobVm.AudioEnabled    = savedParam.AudioEnabled;
                knobVm.AudioBandIndex  = savedParam.AudioBandIndex;
                knobVm.AudioLevel      = savedParam.AudioLevel;
                knobVm.AudioAttack     = savedParam.AudioAttack;
                knobVm.AudioRelease    = savedParam.AudioRelease;
                knobVm.DmxRemoteEnabled  = savedParam.DmxRemoteEnabled;
                knobVm.DmxRemoteUniverse = savedParam.DmxRemoteUniverse;
                knobVm.DmxRemoteChannel  = savedParam.DmxRemoteChannel;
            }

            RALBENOR.Utils.ReactiveSubscriptionHelper.SubscribeOnMainThread(
                    knobVm.WhenAnyValue(
                            o => o.OscillatorFunc, o => o.OscillatorSpeed,
                            o => o.OscillatorAmount, o => o.OscillatorPhase, o => o.OscillatorShape,
                            (_, _, _, _, _) => Unit.Default)
                        .Skip(1),
                    OnKnobOscillatorChanged)
                .DisposeWith(_sceneParameterStreamDisposables);

            RALBENOR.Utils.ReactiveSubscriptionHelper.SubscribeOnMainThread(
                    knobVm.WhenAnyValue(
                            o => o.AudioEnabled, o => o.AudioBandIndex,
                            o => o.AudioLevel, o => o.AudioAttack, o => o.AudioRelease,
                            (_, _, _, _, _) => Unit.Default)
                        .Skip(1),
                    OnKnobAudioChanged)
                .DisposeWith(_sceneParameterStreamDisposables);

            RALBENOR.Utils.ReactiveSubscriptionHelper.SubscribeOnMainThread(
                    knobVm.WhenAnyValue(
                            o => o.DmxRemoteEnabled, o => o.DmxRemoteUniverse, o => o.DmxRemoteChannel,
                            (_, _, _) => Unit.Default)
                        .Skip(1),
                    OnKnobDmxRemoteChanged)
                .DisposeWith(_sceneParameterStreamDisposables);

            // Recorded only after the saved value and any default override are applied, so the
            // setup itself never counts as a change. OnParameterValueChanged reads this entry as
            // the pre-change value.
            _sceneParameterOldValues[knobVm] = knob.Value;  // initialize AFTER restore to avoid false delta triggers

            RALBENOR.Utils.ReactiveSubscriptionHelper.SubscribeOnMainThread(
                    knobVm.WhenAnyValue(p => p.Value)
                        .Skip(1),
                    value => OnParameterValueChanged(knobVm, value))
                .DisposeWith(_sceneParameterStreamDisposables);

            sceneParams.Add(knobVm);
        }
        // The knobs come out in the order the reflector lists them.
        return [.. sceneParams];
    }

    /// Creates the content source for a canvas's scene.
    private Rendering.Abstractions.IContentSource? CreateContentSource(Controls.LedMapping.CanvasViewModel canvas, Data.Models.State.CanvasState canvasState)
    {
        var scene = canvasState.SceneIn(Scenes);
        // Null is returned when there is no scene or no content factory. In that case the canvas's
        // selected scene is left unchanged.
        if (scene is null || _contentSourceFactory is null) { return null; }
        // The scene is selected before creation is attempted, so it stays selected even if
        // creating the source throws.
        canvas.SelectedScene = scene;
        try
        {
            return _contentSourceFactory.CreateContentSource(scene);
        }
        catch (Exception ex)
        {
            // A failed creation is logged and returns null rather than propagating.
            UiLogger.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// Builds the initial param values for a canvas's scene from the scene's
    /// saved content. Without saved content the dictionary stays empty.
    /// </summary>
    private (Data.Models.LedMapping.ISceneDescription? sceneDesc,
             Dictionary<string, byte>? sceneParams) ResolveScene(Data.Models.State.CanvasState canvasState)
    {
        var sceneDesc = canvasState.SceneIn(Scenes);
        // Ordinal keys make name lookups case-sensitive.
        var sceneParams = new Dictionary<string, byte>(StringComparer.Ordinal);
        var savedParams = canvasState.SavedContentOf(sceneDesc);
        // With no saved content the loop runs over an empty list, so the result is an empty
        // dictionary and never null.
        foreach (var sceneParam in savedParams?.Parameters
            ?? new Data.ImmutableListWithValueSemantics<Data.Models.State.LedMappingSceneParameterState>())
        {
            // Parameters without a name are skipped, since the name is the dictionary key.
            if (string.IsNullOrEmpty(sceneParam.Name)) { continue; }
            sceneParams[sceneParam.Name] = NormalizeVariationValue(sceneParam.Value);
        }
        return (sceneDesc, sceneParams);
    }

    /// <summary>
    /// Map a scene-param value (typed <c>object?</c>) into byte form.
    /// </summary>
    private static byte NormalizeVariationValue(object? raw) => raw switch
    {
        null => 0,
        byte b => b,
        bool bl => bl ? byte.MaxValue : byte.MinValue,
        float f => (byte)Math.Clamp((int)Math.Round(f * 255d), 0, byte.MaxValue),
        double d => (byte)Math.Clamp((int)Math.Round(d * 255d), 0, byte.MaxValue),
        int i => (byte)Math.Clamp(i, 0, byte.MaxValue),
        short s => (byte)Math.Clamp((int)s, 0, byte.MaxValue),
        long l => (byte)Math.Clamp(l, 0, byte.MaxValue),
        System.Numerics.Vector2 v2 => (byte)Math.Clamp((int)Math.Round(v2.X * 255d), 0, byte.MaxValue),
        System.Numerics.Vector3 v3 => (byte)Math.Clamp((int)Math.Round(v3.X * 255d), 0, byte.MaxValue),
        System.Numerics.Vector4 v4 => (byte)Math.Clamp((int)Math.Round(v4.X * 255d), 0, byte.MaxValue),
        _ => 0,
    };

    public void OnParameterValueChanged(Controls.LedMapping.SceneKnobViewModel parameter, object? newValue)
    {
        // Canvas morph sync with 150ms debounce re-arm.
        Guard.IsNotNull(parameter);
        if (!_commandManager.ShouldSuppressCommandCreation)
        {
            // The check, the state creation and the timer swap happen under one lock, so two
            // changes to the same knob cannot both create a state or leave an extra timer running.
            lock (_pendingKnobEditsLock)
            {
                if (!_pendingKnobEdits.TryGetValue(parameter, out var state))
                {
                    // The baseline is taken only when the first change of a burst arrives: the
                    // last stored value if one exists, else the new value. Later changes in the
                    // same burst keep this first baseline.
                    state = new(_sceneParameterOldValues.TryGetValue(parameter, out var oldValue) ? oldValue : newValue);
                    _pendingKnobEdits[parameter] = state;
                }
                // Each change disposes the pending timer and arms a new one, so DebounceElapsed
                // runs once, 150 ms after the last change in a burst. Five changes 50 ms apart
                // fire it once, 150 ms after the fifth.
                state.Subscription?.Dispose();
                state.Subscription = Observable.Timer(
                    TimeSpan.FromMilliseconds(150),
                    Services.Schedulers.Time
                )
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => OnSceneKnobEditCompleted(parameter));
            }
        }
        // Update the stored value immediately so subsequent changes use the latest value as basis.
        _sceneParameterOldValues[parameter] = newValue;
    }

    private void SetDefaultsRandomValue()
    {
        var svc = Services.SceneParameterAutomationService;
        var canvasVm = ActiveCanvas as Controls.LedMapping.CanvasViewModel;
        if (svc is null || canvasVm is null) { return; }
        var canvasId = canvasVm.Id;

        foreach (var param in SceneParameters)
        {
            var knob = param.Value;
            if (knob is null) { continue; }
            var parameterName = knob.Name.InitialValue;
            var computedValue = svc.GetComputedValue(canvasId, parameterName);
            // If the service has no computed value for this parameter, the knob shows its own
            // value.
            knob.ComputedValue = computedValue ?? knob.Value;
        }
    }

    public void SetUpdateSceneVariationRequired()
    {
    }

    /// <summary>
    /// Whether LED mapping is visible.
    /// </summary>
    public bool LedMappingVisible
    {
        get => _ledMappingVisible;
        set
        {
            if (_ledMappingVisible != value)
            {
                _ledMappingVisible = value;
            }
        }
    }

    public ICommand RestartLicenseTimerCommand => _restartLicenseTimerCommand;

    private async Task HandleReinitializeScenesAsync(CancellationToken token)
    {
        await _sceneLoader.FillShadersAsync(token).ConfigureAwait(true);
    }

    private IEnumerable<Data.Models.LedMapping.ISceneDescription> GetDefaultShaderScenes()
    {
        List<Data.Models.LedMapping.ISceneDescription> result = [];
        // Every scene type is a shader scene.
        result.AddRange(LocalizeAllValues<RALBENOR.Data.Models.LedMapping.SceneTypeEnum>(true)
            .Select(sceneType => new Avalonia.Models.LedMapping.DefaultSceneDescription(sceneType)));
        return result;
    }

    /// <summary>
    /// Maps the video scenes of the show to UI scene descriptions.
    /// </summary>
    private static IEnumerable<Data.Models.LedMapping.ISceneDescription> GetVideoScenes(Show.IShowViewModel showViewModel)
        => showViewModel.VideoScenes.Select(videoScene => new Avalonia.Models.LedMapping.VideoSceneDescription(videoScene)).ToList();

    /// <summary>
    /// Maps every saved scene variation to its own catalog entry.
    /// </summary>
    private IEnumerable<Data.Models.LedMapping.ISceneDescription> GetSceneVariations()
        => Rendering.Utils.SceneVariationManager.GetAllVariations()
            .Select(v => new Avalonia.Models.LedMapping.SceneVariation(v.Item1, v.Item2)).ToList();

    /// <summary>
    /// Wires the per-tile event subscriptions.
    /// </summary>
    private void AttachTileEvents(ISceneTileViewModel tile)
    {
        tile.OnDeleteRequested += DeleteScene;
        tile.OnRenameRequested += RenameRequestHandler;
        tile.OnEditRequested += EditRequestHandler;
        tile.OnThumbnailCaptureRequested += CaptureThumbnailHandler;
        tile.OnSaveAsVariationRequested += SaveTileAsVariation;
        tile.OnRestoreDefaultThumbnailRequested += OnRestoreDefaultThumbnail;
        tile.OnRelinkVideoRequested += OnRelinkVideoFile;
    }

    /// <summary>
    /// Detaches the events wired by <see cref="AttachTileEvents"/>.
    /// </summary>
    private void DetachTileEvents(ISceneTileViewModel tile)
    {
        // This must stay the exact mirror of AttachTileEvents. A handler left attached keeps the
        // tile and this view model linked.
        tile.OnDeleteRequested -= DeleteScene;
        tile.OnRenameRequested -= RenameRequestHandler;
        tile.OnEditRequested -= EditRequestHandler;
        tile.OnThumbnailCaptureRequested -= CaptureThumbnailHandler;
        tile.OnSaveAsVariationRequested -= SaveTileAsVariation;
        tile.OnRestoreDefaultThumbnailRequested -= OnRestoreDefaultThumbnail;
        tile.OnRelinkVideoRequested -= OnRelinkVideoFile;
    }

    private SceneTileViewModel CreateSceneTileViewModel(Data.Models.LedMapping.ISceneDescription sd, global::Avalonia.Media.Imaging.Bitmap? thumb)
    {
        var hasUserThumb = _thumbnailStorageService.HasUserThumbnail(sd);
        var vm = new SceneTileViewModel(sd, OnSceneTileApplyRequested,
            this.WhenAnyValue(x => x.SelectedScene), this.WhenAnyValue(x => x.EditingTile), thumb, hasUserThumb);
        AttachTileEvents(vm);
        return vm;
    }

    private void RenameRequestHandler(ISceneTileViewModel tileVm)
    {
        ActivateEditMode(tileVm); // Individual tile editing — NOT EditingCanvas
    }

    private void EditRequestHandler(ISceneTileViewModel tileVm)
    {
    }

    private void CaptureThumbnailHandler(ISceneTileViewModel tileVm)
    {
        OnUpdateSceneThumbnail(tileVm);
    }

    private void SetupCommands()
    {
        // The shader fill is not awaited, so the tiles are built before it finishes.
        _ = _sceneLoader.FillShadersAsync(CancellationToken.None);

        // Variations are loaded into the manager before GetSceneVariations reads them below.
        Rendering.Utils.SceneVariationManager.LoadFromStore(MainWindowViewModel.AppSettings.SceneVariations);

        foreach (var sceneDesc in GetDefaultShaderScenes())
        {
            // Every scene is added to _scenes. Default scenes get tiles in _sceneTiles and variations in _sceneTiles.
            _scenes.Add(sceneDesc);
            _sceneTiles.Add(NewSceneTileViewModel(CreateSceneTileViewModel(sceneDesc, null)));
        }

        foreach (var sceneDesc in GetSceneVariations())
        {
            _scenes.Add(sceneDesc);
            _sceneTiles.Add(NewSceneTileViewModel(CreateVariationTileViewModel(sceneDesc, null)));
        }
    }

    private SceneTileViewModel NewSceneTileViewModel(SceneTileViewModel tile)
    {
        _ = LoadSceneThumbnailAsync(tile);
        return tile;
    }

    private SceneTileViewModel CreateVariationTileViewModel(Data.Models.LedMapping.ISceneDescription sd, global::Avalonia.Media.Imaging.Bitmap? thumb)
    {
        var vm = new SceneTileViewModel(sd, OnSceneTileApplyRequested,
            this.WhenAnyValue(x => x.SelectedScene), this.WhenAnyValue(x => x.EditingTile), thumb, false);
        AttachTileEvents(vm);
        return vm;
    }

    private void AddSceneVariationsFromStore(IReadOnlyList<Data.Models.Store.SceneVariationStore> variations)
    {
        foreach (var variation in variations)
        {
            var sceneType = (Data.Models.LedMapping.SceneTypeEnum)variation.SceneType;
            // Each variation is registered with the manager before its tile is built, so the
            // tile's variation can be resolved.
            Rendering.Utils.SceneVariationManager.SaveVariation(sceneType, variation.VariationName,
                variation.Parameters.ToDictionary(p => p.Name, p => p.Value));
            var sv = new Avalonia.Models.LedMapping.SceneVariation(sceneType, variation.VariationName);
            _scenes.Add(sv);
            var tile = CreateVariationTileViewModel(sv, null);
            _sceneTiles.Add(tile);
            _ = LoadSceneThumbnailAsync(tile);
        }
    }

    public ICommand AddVideoSceneCommand => _addVideoSceneCommand;

    public ICommand EditSelectedSceneCommand => _editSelectedSceneCommand;

    private Task EditSelectedSceneAsync(CancellationToken token)
    {
        return Task.CompletedTask;
    }

    private bool HasSceneParams(Data.Models.LedMapping.ISceneDescription? sceneDesc)
    {
        if (sceneDesc is null)
        {
            return false;
        }
        var parameters = SceneParameters;
        // The scene description is only null-checked. The result depends on the current
        // SceneParameters, not on the scene passed in.
        return parameters is not null && parameters.Any();
    }

    public ICommand SaveAsVariationCommand => _saveAsVariationCommand;

    public ICommand RenameVariationCommand => _renameVariationCommand;

    public ICommand DeleteVariationCommand => _deleteVariationCommand;

    public ICommand DeleteSelectedSceneCommand => _deleteSelectedSceneCommand;

    private void ActivateEditMode(ISceneTileViewModel tileVm)
    {
        // Only variation tiles are individually editable.
        if (tileVm is null || tileVm.SceneDescription is not Avalonia.Models.LedMapping.SceneVariation)
        {
            return;
        }

        // Only one inline editor can be open at a time; close the one on a different tile first.
        if (EditingTile is not null && !ReferenceEquals(EditingTile, tileVm))
        {
            // EditingTile is cleared first, so observers see the old editor close before the new
            // one opens.
            EditingTile = null;
        }

        EditingTile = tileVm;
        // The name buffer starts from the tile's current display name.
        EditingName = tileVm.DisplayName;
    }

    /// <summary>
    /// Close the current tile editor and clear the editing-name buffer.
    /// </summary>
    private void DecommissionTileEditor()
    {
        EditingTile = null;
        EditingName = string.Empty;
    }
}
