using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Rendering.Utils;
using RALBENOR.Avalonia;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Rendering;
using RALBENOR.Services;
using RALBENOR.Commands.Core;
using RALBENOR.Commands.Generic;
using RALBENOR.Commands.Specific;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.Selection;
using RALBENOR.ViewModels.Show;
using RALBENOR.Models.LedMapping;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reactive;
using RALBENOR.Data.Services;
using Avalonia.Platform.Storage;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Selectors;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.Data.Models.Store;
using Avalonia.Threading;
namespace RALBENOR.ViewModels
{
    public sealed partial class LedMappingPageViewModel : 
        RalbenorBaseViewModel,
        ILedMappingPageViewModel,
        IAddStripAssistant,
        Show.IGroupMultiSelectActions,
        IShowSessionParticipant
    {
        /// <summary>
        /// Stores the video scenes of the loaded show and writes them to disk.
        /// </summary>
        public void SaveVideoScenes()
        {
            var loadedShow = MainWindowViewModel.ShowManager?.LoadedShow;
            if (loadedShow == null) return;

            var videoSceneStores = oh
                .Select(t => t.SceneDescription)
                .OfType<VideoSceneDescription>()
                .ToList()
                .Select(v => v.ToStore())
                .ToArray();

            loadedShow.VideoScenes = videoSceneStores;
            MainWindowViewModel.SaveVideoScenesToDisk();
        }

        /// <summary>
        /// Saves the user-created scene variations via the main window settings.
        /// </summary>
        public void SaveSceneVariations()
        {
            MainWindowViewModel.AppSettings.SceneVariations = RALBENOR.Rendering.Utils.SceneVariationManager.ToStoreArray();
        }

    public ICommand RemoveSelectedSceneCommand
    {
        get
        {
            return qj;
        }
    }

    public ICommand AddGroupCommand
    {
        get
        {
            return qk;
        }
    }

    public ICommand UngroupSelectedFixturesCommand
    {
        get
        {
            return qm;
        }
    }

    public ICommand RenameGroupCommand
    {
        get
        {
            return qn;
        }
    }

    public ICommand CommitGroupRenameCommand
    {
        get
        {
            return qo;
        }
    }

    public ICommand CancelGroupRenameCommand
    {
        get
        {
            return qp;
        }
    }

    public ICommand UngroupCommand
    {
        get
        {
            return qr;
        }
    }

    public ICommand DeleteGroupCommand
    {
        get
        {
            return qs;
        }
    }

    public ICommand DeleteFixtureCommand
    {
        get
        {
            return iu;
        }
    }

    public ICommand DeleteSelectedCommand
    {
        get
        {
            return qt;
        }
    }

    private void RemoveSelectedScene()
    {
        var selectedScene = SelectedScene;
        if (selectedScene != null)
        {
            // Remove from observable collection
            var sceneToRemove = oe.FirstOrDefault(s => s == selectedScene);
            if (sceneToRemove != null)
            {
                oe.Remove(sceneToRemove);
            }

            // Also remove from corresponding tile collection
            var tileToRemove = og.FirstOrDefault(t => t.SceneDescription == selectedScene);
            if (tileToRemove != null)
            {
                og.Remove(tileToRemove);
                // cx runs before Dispose while the tile is still usable. The same order is used in
                // AddOrReplaceVideoScene.
                cx(tileToRemove);
                tileToRemove.Dispose();
            }
            
            // Update user variations when a variation is deleted
            if (selectedScene is SceneVariation variation)
            {
                SceneVariationManager.RemoveVariation(variation.BaseScene, variation.Name);
                SaveSceneVariations();
            }
            else if (selectedScene is VideoSceneDescription)
            {
                SaveVideoScenes();
            }

            // Select the first available scene or null if none remain
            SelectedScene = oe.FirstOrDefault();
        }
    }
    
    public void OnIsVisiblePointsChanged(Unit unit = default)
    {
        OnLedPointsSelectedChanged();
    }

    public bool CheckAllFixturesSelected(IFixtureLogicalGroupWithPoints fixtureLogicalGroupWithPoints)
    {
        return jps?.IsGroupFullySelected(fixtureLogicalGroupWithPoints.Group.Id) == true;
    }
    
    public bool CheckSceneExists(string name)
    {
        // Scene types other than the three listed never match a name.
        return Scenes.Any(scene => 
        {
            return scene switch
            {
                DefaultSceneDescription defaultScene => defaultScene.Name == name,
                SceneVariation variation => variation.Name == name,
                VideoSceneDescription video => video.Name == name,
                _ => false
            };
        });
    }

    private async Task<bool> RegenerateVariationAsync(SceneVariation variation, string baseSceneName)
    {
        var created = false;
        await Dev.Execute(nameof(RegenerateVariationAsync), async () =>
        {
            // Enum.Parse throws when BaseScene is not a ScenePresetType member. Dev.Execute
            // receives that exception, and created stays false.
            var baseSceneType = Enum.Parse<ScenePresetType>(variation.BaseScene);
            var input = SceneEffectInputModel.FromEffectSettings(
                variation.EffectSettings,
                IictavElementConstants.LoadIcTypeIdForPage(baseSceneType));

            // Only values that differ from their defaults are passed on. HueShift and Ratio are
            // sent when above 0, and AnimationSpeed when it is not 1.
            var parameters = new Dictionary<string, object>();
            if (input.HueShift > 0)
                parameters["HueShift"] = input.HueShift;
            if (input.Ratio > 0)
                parameters["Ratio"] = input.Ratio;
            if (input.AnimationSpeed != 1f)
                parameters["AnimationSpeed"] = input.AnimationSpeed;

            await Task.Delay(300);

            var (outputPath, isVideo) = await GenerateSceneOutputForVariationAsync(
                this.Services, 
                baseSceneName,
                variation.EffectType,
                parameters);

            await Task.Delay(200);
            // Both a video flag and a non-blank path are required. Otherwise nothing is added and
            // a failure is logged.
            if (isVideo && outputPath.Trim().Length > 0)
            {
                var icon = IconProvider.Current.PlusIcon;
                var resampledPath = outputPath;

                var videoScene = new VideoSceneDescription(variation.Name, icon, resampledPath, input);
                oe.Add(videoScene);
                
                var tileViewModel = df(cy(videoScene, null));
                    
                og.Add(tileViewModel);
                SaveVideoScenes();
                created = true;
                UiLogger?.LogInfo(Logging.LedMapping.LedMappingEvents.SceneCreationSuccessfulWithName(variation.Name));
            }
            else
            {
                UiLogger?.LogError(Logging.LedMapping.LedMappingEvents.VideoGenerationFailedWithDetails($"Failed to generate video output at path: {outputPath}"));
            }
        });
        return created;
    }

    private async Task RegenerateTilePreviewAsync(ISceneTileViewModel tileViewModel, CancellationToken token)
    {
        await Dev.Execute(nameof(RegenerateTilePreviewAsync), async () =>
        {
            if (tileViewModel.SceneDescription is not VideoSceneDescription videoScene) return;

            var voltage = tileViewModel.Voltage;
            // Without a stored effect input, a single "Parameter" entry taken from the tile
            // voltage drives the render.
            var values = videoScene.SceneEffectInput?.Extract() ?? new Dictionary<string, double> { { "Parameter", voltage } };
            // The DMX output goes to a sibling file next to the content. For example, clip.mp4
            // becomes clip_output.dmx.
            var tempDmxPath = Path.ChangeExtension(videoScene.ContentFilePath, null) + "_output.dmx";

            var baseImage = tileViewModel.ImageDataBytes;
            
            // The same bytes are cleared and then set back, so the preview sees a change even
            // though the image is the same. The short delay between the two steps lets the cleared
            // state be observed.
            tileViewModel.ImageDataBytes = null;
            await Task.Delay(50);

            tileViewModel.ImageDataBytes = baseImage;

            using var _ = IDisposableExtensions.Let(
                this.Services.LedPixelStore.EnterTransientScope(tempDmxPath, null),
                storeScope => false.ToTemp());

            await Task.Delay(100);

            var dims = await Task.Run(async () =>
            {
                int w = 0, h = 0;
                
                var ext = Path.GetExtension(videoScene.ContentFilePath).ToLowerInvariant();
                
                // For still images the dimensions are read from the file itself. Other content
                // first uses the tile's current preview bytes, then the cached video metadata.
                if (ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".tif" or ".tiff" or ".webp" or ".gif" or ".hdr" or ".hdri")
                {
                    var bytes = await File.ReadAllBytesAsync(videoScene.ContentFilePath);
                    var info = ImageExtractionHelper.GetImageDimensions(bytes);
                    w = info.Width;
                    h = info.Height;
                }
                else if (tileViewModel.ImageDataBytes is { Length: > 0 } imgBytes)
                {
                    await Task.Run(() =>
                    {
                        using var ms = new MemoryStream(imgBytes);
                        var info = ImageExtractionHelper.GetImageDimensions(ms.ToArray());
                        w = info.Width;
                        h = info.Height;
                    });
                }
                else
                {
                    VideoFileMetadataPreloader.LoadFromDiskCache(videoScene.ContentFilePath, out var loadedWidth, out var loadedHeight);
                    w = loadedWidth;
                    h = loadedHeight;
                }
                
                return (width: w, height: h);
            });

            var effectType = videoScene.GetEffectType();
            var parameters = EffectParameterConstants.Instance.BuildParametersFromDict(values);
            
            var result = ivIsm.WithSceneEffectInput.GenerateDmxFromItmAsync(
                videoScene.ContentFilePath,
                tempDmxPath,
                effectType,
                parameters,
                ledCouncil: _ledCouncil,
                squareSize: LedSquareSize,
                normalizedY: 1.0,
                widthPixels: dims.width,
                heightPixels: dims.height,
                encoderParam: values.GetValueOrDefault(SceneEffectInputKeys.Encoder, IictavElementConstants.DefaultEncoder),
                threshold: values.GetValueOrDefault(SceneEffectInputKeys.Threshold, 105.0));

            // Sampling reads tempDmxPath, so the generation must finish before it.
            await result;

            var response = await Services.PixelSamplingService.SamplePixelsAsync(
                "pixel_sampler",
                tempDmxPath,
                timestamp: 0.0);

            var pixelsCopy = response.Pixels;
            tileViewModel.ImageDataBytes = await this.Services.PixelDataImageProvider.CreateOutputDataImageAsync(pixelsCopy, ZENLELIN.Helpers.SafeLedCouncil(_ledCouncil));
        });
    }

    private DeleteSceneCommand CreateDeleteSceneCommand(ISceneTileViewModel sceneViewModel)
    {
        return new DeleteSceneCommand(sceneViewModel,
            oe, og, oh, kk,
            SaveSceneVariations, SaveVideoScenes,
            cw, cx, RemoveSceneFromCanvases);
    }

    internal void RemoveSceneFromCanvases(string str)
    {
        // Without the current show state there are no canvas states to filter.
        if (ag_ == null) return;
        var affectedCanvases = Canvases.OfType<CanvasViewModel>();
        foreach (var affectedCanvas in affectedCanvases)
        {
            var canvasId = affectedCanvas.Id;
            var fileCanvasState = ShowSelectors.GetCanvasById(ag_.Current, canvasId);
            if (fileCanvasState == null) continue;
            
            // Only the states that reference the removed scene are dropped. The other states keep
            // their order.
            var filteredStates = ImmutableList.ToImmutableList(fileCanvasState.ContentStates.Where(cs => cs.SceneDescription != str)).WithValueSemantics();
            // The mutation is dispatched only when something was removed, so canvases that do not
            // use the scene are left untouched.
            if (filteredStates.Count != fileCanvasState.ContentStates.Count)
            {
                Services.Dispatcher.Dispatch(new SetCanvasContentStates(canvasId, filteredStates));
            }
        }
    }

    private async Task GenerateSelectedSceneAsync(CancellationToken token)
    {
        await Dev.Execute(nameof(GenerateSelectedSceneAsync), async () =>
        {
            token.ThrowIfCancellationRequested();
            
        if (SelectedScene is not DefaultSceneDescription d) return;

        await GenerateDefaultSceneAsync(d, token);
        });
    }

    private async Task GenerateDefaultSceneAsync(DefaultSceneDescription scene, CancellationToken token)
    {
        await Dev.Execute(nameof(GenerateDefaultSceneAsync), async () =>
        {
            token.ThrowIfCancellationRequested();
            var processingSceneState = new ProcessingSceneState(
                scene,
                NewUuidState(),
                (int)kf,
                (int)kg
            );

            // Send priority runs this ahead of queued UI work, so the loading thumbnail appears
            // before the long delay begins.
            Dispatcher.UIThread.Post(() =>
            {
                this.Services.Dispatcher.Dispatch(new AddLoadingThumbnail(processingSceneState));
            }, DispatcherPriority.Send);

            // The previous value is restored in finally rather than forced to false, so a
            // generation that started earlier still shows as running when this one ends.
            var oldIsGeneratingCanvas = MainWindowViewModel.IsGeneratingCanvas;
            MainWindowViewModel.IsGeneratingCanvas = true;
            try
            {
                // If the token is cancelled during this delay, the exception goes to the catch
                // below and is logged as a generation failure. Cleanup in finally still runs.
                await Task.Delay(scene.DurationMs, token);

                var renderResult = await GenerateSceneOutputAsync(this.Services, scene.Name);
                var outputPath = renderResult.outputPath;
                var isVideo = renderResult.isVideo;

                if (isVideo && outputPath.Trim().Length > 0)
                {
                    SceneEffectInput? augInput = null;
                    var baseSceneType = scene.BaseSceneType;
                    // The augmentation is applied only when both checks pass. Otherwise augInput
                    // stays null and the variation is created without it.
                    if (AugmentedSceneRequest.IchTl(baseSceneType) &&
                        LedMappingAugmentationBinding.Represent(scene.Name, baseSceneType, out var augmentation))
                    {
                        augmentation.ApplyTo(scene, out var _, out augInput);
                    }
                    var createdScene = new SceneVariation(scene.Name, scene.DefaultColor, "Color", new Dictionary<string, object>(), false, "pixel_sampler", outputPath, scene.BaseSceneType, augInput);
                    AddSceneVariation(createdScene);
                    await RegenerateTilePreviewAsync(new SceneTileViewModel(createdScene, SelectSceneTile), token);
                }
                else
                {
                    UiLogger?.LogError(Logging.LedMapping.LedMappingEvents.VideoGenerationFailedWithDetails($"Failed to generate video output at path: {outputPath}"));
                }
            }
            catch (Exception ex)
            {
                UiLogger?.LogError(Logging.LedMapping.LedMappingEvents.VideoGenerationFailedWithDetails(ex.Message));
            }
            finally
            {
                var finalIsGeneratingCanvas = oldIsGeneratingCanvas;
                MainWindowViewModel.IsGeneratingCanvas = finalIsGeneratingCanvas;
                // The loading thumbnail added at the start is always removed here, whether the run
                // succeeded, failed or was cancelled. Both dispatches use the same
                // processingSceneState.Id.
                Dispatcher.UIThread.Post(() =>
                {
                    this.Services.Dispatcher.Dispatch(new RemoveLoadingThumbnail(processingSceneState.Id));
                }, DispatcherPriority.Send);
            }
        });
    }

    private void AddSceneVariation(SceneVariation sceneVariation)
    {
        oe.Add(sceneVariation);
        
        SelectedScene = sceneVariation;

        og.Add(df(cy(sceneVariation, null)));
        SaveSceneVariations();
    }

    private void AddOrReplaceVideoScene(VideoSceneDescription videoScene)
    {
        // Only video scenes take part in matching by name. A variation or default scene with the
        // same name never counts as a match.
        var existingScene = oe.FirstOrDefault(scene => scene.Name == videoScene.Name && scene is VideoSceneDescription);

        if (existingScene != null)
        {
            var existingVideoScene = oe.OfType<VideoSceneDescription>().FirstOrDefault(v => v.Name == videoScene.Name);
            if (existingVideoScene != null)
            {
                // Replacing in place keeps the scene's position in the list and in the tile
                // collection.
                var index = oe.IndexOf(existingVideoScene);
                oe[index] = videoScene;
                SelectedScene = videoScene;
                
                var existingTileViewModel = oh.FirstOrDefault(vm => vm.Name == videoScene.Name);
                if (existingTileViewModel != null)
                {
                    var tileIndex = oh.IndexOf(existingTileViewModel);
                    // The old tile is passed to cx and disposed before its slot is reused. Its
                    // replacement comes from df(cy(...)), as for new tiles.
                    cx(existingTileViewModel);
                    existingTileViewModel.Dispose();
                    oh[tileIndex] = df(cy(videoScene, null));
                }
            }
        }
        else
        {
            oe.Add(videoScene);
            SelectedScene = videoScene;

            var tileViewModel = df(cy(videoScene, null));
            oh.Add(tileViewModel);
            SceneSelectionTabIndex = 2;
            // The preview render runs without being awaited. Exceptions it raises are not observed
            // here, and the tile shows its image only once the render finishes. A replaced scene
            // does not get a new render here.
            _ = RenderVideoScenePreviewAsync(videoScene, tileViewModel);
        }

        // Both branches save, so the stored video scenes always follow this change.
        SaveVideoScenes();
    }
    
    private async Task RenderVideoScenePreviewAsync(VideoSceneDescription scene, ISceneTileViewModel tileViewModel)
    {
        var dims = await Task.Run(async () =>
        {
            int w = 0, h = 0;
            var ext = Path.GetExtension(scene.ContentFilePath).ToLowerInvariant();
            if (ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".tif" or ".tiff" or ".webp" or ".gif" or ".hdr" or ".hdri")
            {
                var bytes = await File.ReadAllBytesAsync(scene.ContentFilePath);
                var info = ImageExtractionHelper.GetImageDimensions(bytes);
                w = info.Width;
                h = info.Height;
            }
            else
            {
                VideoFileMetadataPreloader.LoadFromDiskCache(scene.ContentFilePath, out var loadedWidth, out var loadedHeight);
                w = loadedWidth;
                h = loadedHeight;
            }
            return (width: w, height: h);
        });

        var effectType = scene.GetEffectType();
        var vals = scene.SceneEffectInput?.Extract() ?? new Dictionary<string, double> { { "Parameter", scene.Voltage } };
        var parameters = EffectParameterConstants.Instance.BuildParametersFromDict(vals);
        
        await RALBENOR.Rendering.Utils.ivIsm.WithSceneEffectInput.GenerateDmxFromItmAsync(
            scene.ContentFilePath,
            scene.ContentFilePath,
            effectType,
            parameters,
            ledCouncil: _ledCouncil,
            squareSize: LedSquareSize,
            normalizedY: ConstantsNormalize.HeightToLedSpace(_ledCouncil!.HeightInMetres),
            widthPixels: dims.width,
            heightPixels: dims.height,
            sceneEffectInput: scene.SceneEffectInput);

        var res = await Services.PixelSamplingService.SamplePixelsAsync(
            "pixel_sampler",
            scene.ContentFilePath,
            timestamp: 0.0);

        var pixelDataStruct = res.Pixels;
        var outputPixelImageData = await this.Services.PixelDataImageProvider.CreateOutputDataImageAsync(pixelDataStruct, ZENLELIN.Helpers.SafeLedCouncil(_ledCouncil));

        var currentTileViewModelUpdate = tileViewModel as SceneTileViewModel;
        if (currentTileViewModelUpdate != null)
        {
            currentTileViewModelUpdate.Voltage = scene.Voltage;
            // Intensity is normalised by ByteMaxFloat and clamped to 0..1. A Light value equal to
            // ByteMaxFloat gives 1, and a larger one is held at 1.
            if (parameters.ContainsKey(SceneEffectInputKeys.Light) && parameters[SceneEffectInputKeys.Light] is float intensity)
                currentTileViewModelUpdate.Intensity = System.Math.Clamp(intensity / ConstantsBytes.ByteMaxFloat, 0f, 1f);
        }

        tileViewModel.ImageDataBytes = outputPixelImageData;
    }

    private async Task AddSceneToCanvasAsync(CanvasViewModel canvasViewModel, ISceneDescription sceneDescription)
    {
        if (sceneDescription == null || canvasViewModel == null)
        {
            return;
        }

        try
        {
            // Clone the scene to avoid reference the same mutable object across multiple canvases
            var sceneClone = sceneDescription.Clone();
            
            await Task.Delay(ConstantsAnimation.LedMappingCanvasDataLoadDelayMs);
            
            var renderingSettings = this.MainWindowViewModel.ApplicationSettingsManager.GetRenderingSettings();
            var sceneState = ContentDataComposite.CreateSafeDefaultSceneDescription(sceneClone, renderingSettings);
            
            // The assignment is posted to the UI thread because this continuation may run
            // elsewhere after the delay.
            Dispatcher.UIThread.Post(() =>
            {
                this.Services.Dispatcher.Dispatch(new AssignSceneToCanvas(
                    canvasViewModel.Id,
                    sceneState));
            });
            
            // Status update
            var statusMessage = Logging.LedMapping.LedMappingEvents.SceneAddedToCanvasSuccessful(sceneClone.Name);
            
            UiLogger?.LogInfo(statusMessage);
        }
        catch (Exception ex)
        {
            UiLogger?.LogError(Logging.LedMapping.LedMappingEvents.FailedToAddSceneToCanvasWithName(sceneDescription.Name, ex.Message));
        }
    }

    private Task RemoveCanvasInternal(CanvasViewModel canvas)
    {
        // The canvas is removed first so that FirstOrDefault cannot pick it again as the next
        // active canvas.
        Canvases.Remove(canvas);
        if (ActiveCanvas == canvas)
        {
            var nextCanvas = Canvases.FirstOrDefault();
            if (nextCanvas != null)
            {
                SelectCanvas(nextCanvas);
            }
            else
            {
                ActiveCanvas = null;
            }
        }

        // Disposal comes after any reselection, so the canvas is never active while disposed. Its
        // Name and Id are still read for the log line below.
        canvas.Dispose();
        this.RaisePropertyChanged(nameof(CanAddCanvas));
        this.RaisePropertyChanged(nameof(CanRemoveCanvas));
        UiLogger?.LogInfo($"Removed canvas '{canvas.Name}' (ID: {canvas.Id})");
        return Task.CompletedTask;
    }

    public void SelectFixtures(IEnumerable<object> ledPoints)
    {
    }

    private void RaiseSelectUnselectAllFixturesTextChanged()
    {
        this.RaisePropertyChanged(nameof(SelectUnselectAllFixturesText));
    }

    public void HandleStrategicGroupDeselection()
    {
        SelectionManager.SelectionManager.ResetState();
        OnFixturesLogicalGroupSelectionChanged(false);
    }
    
    private void NotifyFixtureCardsSelectionChanged()
    {
        foreach (var item in Fixtures)
        {
            // Items that are not fixture cards, such as groups, are skipped.
            if (item is not LedFixtureCard fixturePresenter) continue;
            fixturePresenter.NotifySelectionChanged();
        }
    }

    private void UpdateFixtureCardsPositionedInRig()
    {
        foreach (var item in Fixtures)
        {
            if (item is not LedFixtureCard fixturePresenter) continue;
            fixturePresenter.IsPositionedInRig = IsFixturePositionedInRig(fixturePresenter.Presenter.InstanceId);
        }
    }
    
    public bool IsLedMappingItemSelected(object item)
    {
        return item is IFixtureLogicalGroupWithPoints group
            ? @group.Group.IsSelected
            : item is LedFixtureCard ledFixtureCard ? ledFixtureCard.Presenter.IsSelected : false;
    }

    public void SelectLedMappingItem(object item)
    {
        if (item is LedFixtureCard ledFixtureCard)
        {
            SelectFixtureCommand.Execute(ledFixtureCard);
            return;
        }

        if (item is not IFixtureLogicalGroupWithPoints group) return;
        SelectGroupCommand.Execute(group);
    }
    
    public void HandleLedMappingDragStart(object item)
    {
    }
    
    public void HandleLedMappingDragComplete(object item, bool wasDroppedOnCanvas)
    {
    }

    public IEnumerable<object> GetFixturesToDrag()
    {
        // Fixtures don't use the standard drag-to-canvas mechanism
        return Array.Empty<object>();
    }
    
    public Guid[] GetSelectedFixtureCardIds()
    {
        var selected = new List<Guid>();
        // This reads pp, not Fixtures. Only cards whose presenter is selected are returned.
        foreach (var item in pp)
        {
            if(item is LedFixtureCard { Presenter.IsSelected: true } fc)
                selected.Add(fc.Presenter.FixtureId);
        }
        return selected.ToArray();
    }

    public Guid[] GetSelectedGroupFixtureIds()
    {
        // A HashSet is used because a fixture can belong to several selected groups but must be
        // listed once.
        var selected = new HashSet<Guid>();
        if (FixtureLogicalGroupsWithPoints != null)
        {
            foreach (var g in FixtureLogicalGroupsWithPoints)
            {
                if (g.Group.IsSelected)
                {
                    foreach (var id in g.Group.Fixtures)
                        selected.Add(id);
                }
            }
        }
        return selected.ToArray();
    }
    
    // Fixture drag state: ke is true while a drag runs, kd holds the dragged pixel indices, kc
    // their positions and flags from before the drag, and kf/kg the canvas size the relative
    // coordinates are scaled by.
    private bool ke;
    private int[]? kd;
    private (int PixelIndex, float X, float Y, LedPixelFlags Flags)[]? kc;
    private double kf = 1;
    private double kg = 1;

    /// <summary>
    /// Starts dragging the pixels of the given fixtures: their positions and flags are saved so a
    /// cancel can restore them, and they are laid out around the pointer at once.
    /// </summary>
    public void BeginFixtureDrag(Guid[] fixtureIds, double relativeX, double relativeY, double canvasWidth, double canvasHeight)
    {
        if (fixtureIds == null || fixtureIds.Length == 0) return;

        var ledStore = this.Services.LedPixelStore;
        var progs = ledStore.Pixels;
        var ids = new HashSet<Guid>(fixtureIds);
        var indices = new List<int>();
        for (var i = 0; i < ledStore.Count; i++)
        {
            if (ids.Contains(progs[i].FixtureId))
                indices.Add(i);
        }
        if (indices.Count == 0) return;

        kd = indices.ToArray();
        kc = kd.Select(i => (i, progs[i].X, progs[i].Y, progs[i].Flags)).ToArray();
        kf = Math.Max(canvasWidth, 1);
        kg = Math.Max(canvasHeight, 1);
        ke = true;
        // The commit reads the same drag through its own fields.
        _hasPendingFixtureDrag = true;
        _pendingDragIndices = kd;
        _pendingDragOrigins = kc;

        ArrangeDraggedFixtures(relativeX, relativeY);
    }

    /// <summary>
    /// Updates the positions of selected fixtures based on relative mouse coordinates.
    /// </summary>
    public void UpdateFixtureDragPosition(double relativeX, double relativeY)
    {
        if (!ke || kd == null) return;
        ArrangeDraggedFixtures(relativeX, relativeY);
    }

    /// <summary>
    /// Cancels the drag and restores original positions.
    /// </summary>
    public void CancelFixtureDrag()
    {
        // Cancelling needs the saved originals in kc, whereas committing and dragging need kd.
        if (!ke || kc == null) return;
        
        ke = false;
        
        var ledStore = this.Services.LedPixelStore;
        var progs = ledStore.Pixels;
        
        // Restore original positions and flags
        foreach (var (pixelIndex, x, y, flags) in kc)
        {
            // The same bounds rule as in ArrangeDraggedFixtures applies. Saved entries whose index
            // is no longer in the store are dropped rather than restored.
            if (pixelIndex < ledStore.Count)
            {
                progs[pixelIndex].X = x;
                progs[pixelIndex].Y = y;
                progs[pixelIndex].Flags = flags;
            }
        }
        
        kc = null;
        kd = null;
    }
    
    /// <summary>
    /// Arranges the dragged fixtures in a grid centred on the mouse position,
    /// kept inside the canvas margins.
    /// </summary>
    private void ArrangeDraggedFixtures(double relativeX, double relativeY)
    {
        if (kd == null || kd.Length == 0) return;
        
        // The dragged set is laid out as a near-square grid. With 5 fixtures, columns =
        // ceil(sqrt(5)) = 3 and rows = ceil(5 / 3) = 2, so the last row holds 2.
        var ledStore = this.Services.LedPixelStore;
        var progs = ledStore.Pixels;
        
        var selectedState = kd.Length;
        
        // Calculate grid dimensions for tessellation
        var columns = (int)Math.Ceiling(Math.Sqrt(selectedState));
        var rows = (int)Math.Ceiling((double)selectedState / columns);
        
        // Spacing of one LED square in normalized units
        var stepX = LedSquareSize / kf;
        var stepY = LedSquareSize / kg;
        
        // Calculate tessellation area with boundaries
        var marginX = 4.0 * LedSquareSize / kf;
        var marginY = 4.0 * LedSquareSize / kg;
        var usableWidth = 1.0 - 2.0 * marginX;
        var usableHeight = 1.0 - 2.0 * marginY;
        // The grid spans (count - 1) steps because the first fixture sits at startX. A single
        // column or row therefore has width or height 0.
        var gridWidth = (columns - 1) * stepX;
        var gridHeight = (rows - 1) * stepY;
        
        // Scale down spacing if needed to fit
        if (gridWidth > usableWidth || gridHeight > usableHeight)
        {
            // A single column or row has gridWidth or gridHeight 0, so the fit factor falls back
            // to 1 there instead of dividing by zero.
            var fitX = columns > 1 ? usableWidth / gridWidth : 1.0;
            var fitY = rows > 1 ? usableHeight / gridHeight : 1.0;
            // The smaller factor scales both axes alike, so the grid keeps its aspect ratio while
            // shrinking to fit.
            var fit = Math.Min(fitX, fitY);
            stepX *= fit;
            stepY *= fit;
            gridWidth = (columns - 1) * stepX;
            gridHeight = (rows - 1) * stepY;
        }
        
        // Center tessellation at mouse position
        var startX = relativeX - gridWidth / 2.0;
        var startY = relativeY - gridHeight / 2.0;
        
        // Clamp so tessellation stays within usable canvas area
        startX = Math.Clamp(startX, marginX, Math.Max(marginX, 1.0 - marginX - gridWidth));
        startY = Math.Clamp(startY, marginY, Math.Max(marginY, 1.0 - marginY - gridHeight));
        
        // Arrange fixtures in grid pattern
        for (var index = 0; index < selectedState; index++)
        {
            var pixelIndex = kd[index];
            // Indices beyond the current store count are skipped, so a store that shrank during
            // the drag cannot be written past its end.
            if (pixelIndex >= ledStore.Count) continue;
            
            // Fixtures fill the grid row by row in the order of kd. Index 4 of 5 lands in column 1
            // of row 1.
            var column = index % columns;
            var row = index / columns;
            var x = startX + column * stepX;
            var y = startY + row * stepY;
            
            progs[pixelIndex].X = (float)x;
            progs[pixelIndex].Y = (float)y;
        }
    }

    private async Task ApplyFixturesLogicalGroupMutationAsync(IFixtureLogicalGroupWithPoints group, CancellationToken ct)
    {
        try
        {
            // Empty fixture ids are dropped and duplicates merged before counting.
            var fixtureIds = group.Points
                .Select(p => p.View.PixelData.FixtureId)
                .Where(f => f != Guid.Empty)
                .Distinct()
                .ToList();

            if (fixtureIds.Count == 0)
            {
                UiLogger?.LogInfo("No valid fixture instances found in fixture to create group");
                return;
            }

            var groupName = $"Fixture Group {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

            await Task.Delay(50, ct);
            
            UiLogger?.LogInfo(Logging.LedMapping.LedMappingEvents.FixtureGroupCreated(groupName, fixtureIds.Count));
        }
        catch (Exception ex)
        {
            UiLogger?.LogError(Logging.LedMapping.LedMappingEvents.FailedToApplyFixtureMutationToGroup(ex.Message));
        }
    }
    
    private async Task ApplyFixtureMutationAsync(object item, CancellationToken ct)
    {
        try
        {
            if (item is not IFixtureLogicalGroupWithPoints group)
                return;

            var groupName = $"Fixture Group {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

            await Task.Delay(50, ct);
            
            UiLogger?.LogInfo(Logging.LedMapping.LedMappingEvents.FixtureInstanceApplyMutationSuccessful(groupName));
        }
        catch (Exception ex)
        {
            UiLogger?.LogError(Logging.LedMapping.LedMappingEvents.FailedToApplyFixtureMutationToGroup(ex.Message));
        }
    }

    private void UngroupSelectedFixtures()
    {
        var selectedGroup = FindSelectedLogicalGroup();
        // When no group matches, nothing is deleted.
        if (selectedGroup is null)
            return;

        MainWindowViewModel.GroupDelete(new(selectedGroup));
    }

    public void UpdateCanUngroupSelectedFixtures()
    {
        var selectedGroup = FindSelectedLogicalGroup();
        CanUngroupSelectedFixtures = selectedGroup != null;
    }

    private IFixturesLogicalGroupViewModel? FindSelectedLogicalGroup()
    {
        // With no selected LED-mapped fixtures there is no group to find.
        if (GetSelectedLedMappedFixtures().ToArray().Length == 0)
            return null;

        var selectedFixtureIds = new HashSet<Guid>();
        foreach (var group in MainWindowViewModel.FixtureManagerGroups)
        {
            var groupFixtureIds = new HashSet<Guid>();
            foreach (var fid in group.Fixtures)
            {
                groupFixtureIds.Add(fid);
            }

            // A group is returned only if it contains every id in selectedFixtureIds. The first
            // matching group in FixtureManagerGroups wins.
            if (selectedFixtureIds.All(fid => groupFixtureIds.Contains(fid)))
            {
                return group;
            }
        }

        return null;
    }

    /// <summary>
    /// This is async void. Failures are caught and logged here because no caller awaits the task.
    /// </summary>
    async void CreateGroupFromPoints(IFixtureLogicalGroupWithPoints group)
    {
        try
        {
            var fixtureIds = group.Points
                .Select(p => p.View.PixelData.FixtureId)
                .Where(f => f != Guid.Empty)
                .Distinct()
                .ToArray();

            // A group needs at least two distinct, non-empty fixture ids. Points repeating one
            // fixture count once.
            if (fixtureIds.Length < 2)
            {
                UiLogger?.LogInfo(Logging.LedMapping.LedMappingEvents.CannotRenameTooFewFixtures(fixtureIds.Length));
                return;
            }
            
            var fixtureMutation = 
                ApplyFixtureIdsAsGroupMutationUseCase.Execute(
                    this.Services!, fixtureIds);

            await Dev.Execute("ApplyFixtureIdsAsGroupMutationUseCase.ExecuteInLedMapping",
                async () => await fixtureMutation);

            UiLogger?.LogInfo(Logging.LedMapping.LedMappingEvents.FixtureGroupCreated("fixture group", fixtureIds.Length));
            ReportLedMappingEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.GroupCreated, "groups", fixtureIds.Length);
        }
        catch (Exception ex)
        {
            UiLogger?.LogError(Logging.LedMapping.LedMappingEvents.FailedToAddFixtureGroup(ex.Message));
        }
    }

    private void BeginGroupRename(IFixtureLogicalGroupWithPoints group)
    {
        EditingGroup = group;
    }

    private void CommitGroupRename(string newName)
    {
        // A null target or a blank name ends editing without renaming anything.
        if (EditingGroup is null || string.IsNullOrWhiteSpace(newName))
        {
            EditingGroup = null;
            return;
        }

        var groupViewModel = EditingGroup.Group;
        var oldName = groupViewModel.Name;
        // An unchanged name also ends editing without queuing a command, so no empty undo step is
        // recorded.
        if (oldName == newName)
        {
            EditingGroup = null;
            return;
        }

        // The id is captured once, so undo and redo rename the same group even if EditingGroup
        // changes later.
        var groupId = groupViewModel.Id;
        var command = new PropertyChangeCommand<string>(
            $"Rename Group to '{newName}'",
            () => groupViewModel.Name,
            name => MainWindowViewModel.FixtureGroupRename(new global::h<string>(name), new global::h<Guid>(groupId)),
            oldName,
            newName);
        this.jpx.ExecuteAsync(command);

        EditingGroup = null;
        ReportLedMappingEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.GroupRenamed, "groups");
    }

    private void CancelGroupRename()
    {
        EditingGroup = null;
    }

    private void RemoveGroup(IFixturesLogicalGroupViewModel fixtureManagerGroup)
    {
        Services.Dispatcher.Dispatch(new RemoveGroupMutation(fixtureManagerGroup.Id));
    }

    private async Task DeleteSelectedFixtureGroupsAsync(CancellationToken cancellationToken)
    {
        try
        {
            var selectedCards = GetSelectedLedMappedFixtures();
            if (selectedCards.Length == 0)
            {
                UiLogger?.LogInfo(Logging.LedMapping.LedMappingEvents.NoFixtureCardsSelected());
                return;
            }

            var fixtureIds = new HashSet<Guid>();
            foreach (var card in selectedCards)
            {
                // The ids are gathered in a set, so cards sharing an underlying fixture count once
                // in the log total.
                fixtureIds.Add(card.FixtureUnderlyingDataId);
            }

            var groupsToDelete = new HashSet<IFixturesLogicalGroupViewModel>();
            foreach (var group in MainWindowViewModel.FixtureManagerGroups)
            {
                var groupFixtureIds = new HashSet<Guid>();
                foreach (var fid in group.Fixtures)
                {
                    groupFixtureIds.Add(fid);
                }

                // A group is removed only if it contains every selected fixture. Several groups
                // can match and are all removed.
                if (fixtureIds.All(fid => groupFixtureIds.Contains(fid)))
                {
                    groupsToDelete.Add(group);
                }
            }

            if (groupsToDelete.Count == 0)
            {
                UiLogger?.LogInfo(Logging.LedMapping.LedMappingEvents.NoLogicalGroupsFoundForFixtures());
                return;
            }

            var deletedCount = 0;
            foreach (var group in groupsToDelete)
            {
                MainWindowViewModel.GroupDelete(new(group));
                deletedCount++;
            }

            UiLogger?.LogInfo(Logging.LedMapping.LedMappingEvents.RemovedLogicalFixtureGroup(deletedCount, fixtureIds.Count));
        }
        catch (Exception ex)
        {
            UiLogger?.LogError(Logging.LedMapping.LedMappingEvents.FailedToUngroupFixtures(ex.Message));
        }
    }
}
}
