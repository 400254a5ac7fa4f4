// Out of the build (part.props). Members of the LED mapping page view model's pieces that belong
// to other versions of the page and that nothing in the current page calls: they rest on types,
// services and members that exist nowhere in the tree (floors and SceneViewModel, the V2
// arrangement API and HydrationPlanner, ScenePresetType/SceneEffectInputModel scene generation,
// Dev.Execute, Logging.LedMapping, the popup service and GroupContentPopup, scene projectors,
// ConfigurationMutations, the engine's fixture deletion service), or they repeat what other pieces
// do with the current API (the second canvas loader repeats LedMappingPageViewModel.Canvases.cs's
// LoadCanvasesFromStateAsync/ApplyCanvasLoadAsync; RefreshAllThumbnailsAsync repeats
// RefreshAllSceneThumbnailsAsync). Kept here as they were, each under the piece it came from.
namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel
{
    // From LedMappingPageViewModel.RenderingAndToolbar.cs
    /// <summary>Executes lock/unlock depending on IsSelectedPointsLocked.</summary>
    private async void ExecuteLockSelected()
    {
        try
        {
            // The action is picked from the lock state when the command runs: if all selected
            // points are locked it unlocks, otherwise it locks against the active canvas.
            if (IsSelectedPointsLocked)
            {
                this.Services.Dispatcher.Dispatch(new UnlockSelectedPixels());
            }
            else
            {
                this.Services.Dispatcher.Dispatch(new LockSelectedPixels((this.ActiveCanvas as RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel)?.RenderCanvasId));
            }

            // Groups are saved after either dispatch, and failures are logged and reported to
            // Sentry instead of escaping the async void method.
            await this.SaveGroupsAsync();
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
            SentrySdk.CaptureException(ex);
        }
    }

    // From LedMappingPageViewModel.RenderingAndToolbar.cs
    /// <summary>
    /// Per-floor save for the LED-page edit commands: dispatches
    /// <c>SetFloorDescription</c> (carrying the edited floor's rigs + groups), then a
    /// <c>FloorSaveRequested</c> for that same floor so it (and only it) is persisted.
    /// </summary>
    private async Task ExecuteLedEditBundleAsync(Func<Guid, LedMappingEditBundle> aBundleFactory)
    {
        // Without a painting floor, the bundle is built with Guid.Empty and the floor branch and
        // save requests are both skipped.
        Guid? vActiveFloorId = this.PaintingFloor?.Id;

        // The floor is branched before its description is replaced, so the edit lands on the
        // scene's own copy.
        if (vActiveFloorId is not null
            && this.MainWindowViewModel.SceneViewModel is SceneViewModel vSceneVm)
        {
            this.Services.Dispatcher.Dispatch(
                new EnsureFloorBranched(vSceneVm.Description.Id, vActiveFloorId));
        }

        this.Services.Dispatcher.Dispatch(
            new SetFloorDescription(vActiveFloorId, aBundleFactory(vActiveFloorId ?? Guid.Empty)));
        if (vActiveFloorId is not null)
            this.Services.Dispatcher.Dispatch(new FloorSaveRequested(vActiveFloorId));

        await this.SaveGroupsWithinScopeAsync().ConfigureAwait(false);
    }

    // From LedMappingPageViewModel.CanvasSceneSwitch.cs
    private async Task LoadShowAndSceneAsync(IEnumerable<CanvasState> canvases)
    {
        // Canvases must be synced to displays before the scene reloads, otherwise the reload would
        // target canvases not yet routed.
        await SyncCanvasesToExternalDisplaysAsync(canvases, false).ConfigureAwait(true);
        ReloadScene();
    }

    // From LedMappingPageViewModel.EventHandlers.cs
        /// <summary>
        /// Waits 100 ms before asking for the target content source. If there is still no source,
        /// the restore is dropped without retrying.
        /// </summary>
        private async void RequestRestore(ISceneDescription? scene)
        {
            var targetFactory = await Observable.Timer(TimeSpan.FromMilliseconds(100))
                .Select(_ => GetTargetContentSource())
                .Merge();
            if (targetFactory == null) return;

            var y = await targetFactory.PrimaryOutput;
            // The node ids and node kinds are parallel lists of six entries, while the parameter
            // list holds five values. The order of the two lists must stay matched for each node
            // to get its kind.
            _ = kn?.ApplyArrangementPathToCanvasAsyncV2(
    [RLEDCanvasArrangementToSet.GroupNodeId, StrId + ".strategy", StrId + ".color-mode", StrId + ".grid-size", StrId + ".opacity", StrId + ".preview-painter"],
            ["fixture-group", "strategy", "color-mode", "grid-size", "opacity", "preview-painter"],
    [GetActiveSelectionStrategyID(), scene?.UniqueId ?? "SimpleColor", GridColumns, PreviewOpacity, MainWindowViewModel.AppSettings.PreviewPainter],
    y
            );
        }

    // From LedMappingPageViewModel.EventHandlers.cs
    /// <summary>
    /// Creates or removes render canvases to match the saved canvas states, then replays each
    /// state's parameter snapshot. The kr flag is held for the whole run, and the finally block
    /// clears it and reapplies every arrangement, even on an early return or an exception.
    /// </summary>
    private async Task RehydrateLedCanvasesAsync(IEnumerable<CanvasState> states)
    {
        // While kr is set, HasLedCanvasForActiveScene reports false, so other code treats the
        // active scene as having no LED canvas until hydration ends.
        kr = true;
        try
        {
            if (kn == null) return;
            // Canvases are keyed by (Width, Height). Two canvas items of the same size make
            // ToDictionary throw before any canvas is changed.
            var byKey = this.MainWindowViewModel.CanvasItems.OfType<CanvasViewModel>()
                .ToDictionary(cvm => (cvm.Width, cvm.Height));
            var liveIds = kn.Canvases.Keys.ToHashSet();

            var wanted = HydrationPlanner.PlanForScene(states, liveIds, byKey.Keys.ToHashSet());

            // Removals run before creations, so a canvas whose render target is dropped is
            // left with an empty RenderCanvasId instead of a stale one.
            foreach (var cvmKey in wanted.LiveKeysToRemove)
            {
                var target = byKey[cvmKey];
                if (!string.IsNullOrEmpty(target.RenderCanvasId))
                    await kn.RemoveCanvasRenderingAsync(target.RenderCanvasId);
                target.RenderCanvasId = string.Empty;
            }
            foreach (var cvmKey in wanted.CvmKeysToCreate)
            {
                var cvm = byKey[cvmKey];
                cvm.RenderCanvasId = await kn.CreateCanvasAsync(cvm.Width, cvm.Height);
            }

            // A state with no ParameterBytes is skipped whole, including its LED positions.
            // The apply and position calls are not awaited, so they may still be running when
            // the finally block reapplies the arrangements.
            void ApplyParameterSnapshot(CanvasState state)
            {
                if (state.ParameterBytes == null) return;
                _ = kn.ApplyArrangementPathToCanvasAsyncV2(
                    [.. HydrationPlanner.ParameterArrangementNodeIds],
                    [.. HydrationPlanner.ParameterArrangementNodeKinds],
                    [.. HydrationPlanner.BuildParameterArrangementParameters(
                        Services.FixtureStore,
                        state.ParameterBytes)],
                    state.CanvasId);
                if (state.LedPositions != null)
                    _ = kn.UpdateLedPositionsAsync(state.CanvasId, state.LedPositions);
            }
            foreach (var target in wanted.CreatedOrReused)
                ApplyParameterSnapshot(target.State);
        }
        finally
        {
            kr = false;
            ReapplyAllArrangements();
        }
    }

    // From LedMappingPageViewModel.SceneTiles.cs
    private async void ChooseVideoFileForReplacement(SceneKnobViewModel parameter)
    {
        // This method is async void, so the exception is caught here. Otherwise it would escape to
        // the synchronization context.
        try { await ChooseVideoFileForReplacementAsync(parameter); }
        catch (Exception ex) { UiLogger.LogException(ex); }
    }

    // From LedMappingPageViewModel.GroupsAndDrag.cs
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

    // From LedMappingPageViewModel.GroupsAndDrag.cs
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

    // From LedMappingPageViewModel.GroupsAndDrag.cs
    private async Task GenerateSelectedSceneAsync(CancellationToken token)
    {
        await Dev.Execute(nameof(GenerateSelectedSceneAsync), async () =>
        {
            token.ThrowIfCancellationRequested();

        if (SelectedScene is not DefaultSceneDescription d) return;

        await GenerateDefaultSceneAsync(d, token);
        });
    }

    // From LedMappingPageViewModel.GroupsAndDrag.cs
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
                (int)_dragCanvasWidth,
                (int)_dragCanvasHeight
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

    // From LedMappingPageViewModel.GroupsAndDrag.cs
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
        // The DMX output goes to a sibling file, so the scene's own content is never overwritten.
        var tempDmxPath = Path.ChangeExtension(scene.ContentFilePath, null) + "_output.dmx";

        await RALBENOR.Rendering.Utils.ivIsm.WithSceneEffectInput.GenerateDmxFromItmAsync(
            scene.ContentFilePath,
            tempDmxPath,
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
            tempDmxPath,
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

    // From LedMappingPageViewModel.GroupsAndDrag.cs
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

    // From LedMappingPageViewModel.GroupsAndDrag.cs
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

    // From LedMappingPageViewModel.GroupsAndDrag.cs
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

    // From LedMappingPageViewModel.GroupsAndDrag.cs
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

    // From LedMappingPageViewModel.VariationsAndCanvasRemoval.cs
    private async Task EnsureDefaultSceneParameterSetAsync(CancellationToken cancellationToken)
    {
        // Only a default scene that has at least one parameter gets a parameter set.
        if (SelectedScene is RALBENOR.Avalonia.Models.LedMapping.DefaultSceneDescription defaultScene &&
            SceneParameters != null &&
            SceneParameters.Any())
        {
            await dw(defaultScene, cancellationToken).ConfigureAwait(true);
        }
    }

    // From LedMappingPageViewModel.MonitorsAndSelection.cs
    private async void RenameSceneAsync(ISceneTileViewModel? sceneTileViewModel)
    {
    	if (sceneTileViewModel is null) return;

    	var context = RalbenorDialogContext.ForWindow(MainWindow);
    	var r = await popupService.ShowInputAsync(new InputPopupRequest
    	{
    		Title = sceneTileViewModel.Scene.Name,
    		Header = FindLocalizedStringOrReturnTheKey("SceneName"),
    		Watermark = FindLocalizedStringOrReturnTheKey("EnterSceneName"),
    		Text = sceneTileViewModel.Scene.Name,
    	}, context);
    	if (string.IsNullOrWhiteSpace(r))
    		return;

    	// Update the scene name
    	sceneTileViewModel.Scene.Name = r;

    	// Trigger UI update
    	sceneTileViewModel.ValidateName(false);
    	sceneTileViewModel.ValidateName(true);
    }

    // From LedMappingPageViewModel.MonitorsAndSelection.cs
    	// Render the thumbnail
    	await RenderSceneIfNotRendered(clonedScene, sceneTileViewModel, writeableBitmap);

    	// Add the cloned scene
    	sceneTiles.Add(new SceneTileViewModel(clonedScene, false, writeableBitmap!, sceneTileViewModel.IsCustomSize));
    }

    private async void DeleteScene(ISceneTileViewModel? sceneTileViewModel)
    {
    	if (sceneTileViewModel is null) return;

    	// Remove from ObservableCollections
    	sceneTiles.Remove(sceneTileViewModel);
    	sceneDescriptions.Remove(sceneTileViewModel.Scene);

    	// Cleanup
    	sceneTileViewModel.Dispose();
    }

    // From LedMappingPageViewModel.MonitorsAndSelection.cs
    public async Task RefreshAllThumbnailsAsync()
    {
    	if (SceneTileViewModels.Count == 0)
    	{
    		return;
    	}

    	foreach (SceneTileViewModel tileViewModel in SceneTileViewModels)
    	{
    		try
    		{
    			// Tiles already claimed by another render are skipped rather than waited on; the
    			// rendering scope then releases the claim when the iteration ends, including on
    			// continue or an exception.
    			if (!tileViewModel.TryAcquireRenderForRefreshAll())
    			{
    				continue;
    			}
    			using var scope = tileViewModel.BeginRenderingScope();

    			var scene = TryFindMatchingScene(tileViewModel.Scene);
    			if (scene is null)
    			{
    				continue;
    			}

    			// Clear sceneRendered state so the scene gets re-rendered
    			projections.ClearSceneRendered(scene.SceneDescriptionId);

    			// Delete stale pre-rendered scene descriptions
    			if (scene is IPreRenderedSceneDescription preRenderedScene)
    			{
    				preRenderedScene.ClearPreRenderedScenes();
    			}

    			var deviceThumbnail = SelectedFixture;

    			if (deviceThumbnail is null)
    			{
    				continue;
    			}

    			// Get the canvas selected in the UI for the thumbnail render.
    			// Copies inherit the source scene's saved target; do not redirect
    			// a copy to the currently active canvas when the user renders it.
    			var thumbnailCanvas = TryResolveSceneRenderCanvas(tileViewModel.Scene) ?? GetThumbnailRenderCanvas();
    			var canvasSize = new Size((int)deviceThumbnail.Width, (int)deviceThumbnail.Height);
    			var writeableBitmap = thumbnailCanvas?.Id is Guid tileCanvasId
    				? EnsureSceneTileRenderCanvasBitmap(tileCanvasId, canvasSize)
    				: new WriteableBitmap(new PixelSize((int)canvasSize.Width, (int)canvasSize.Height), new Vector(96, 96), RenderingFormat, AlphaFormat.Opaque);
    			await RenderScene(scene, tileViewModel, writeableBitmap, thumbnailCanvas);
    		}
    		catch (Exception ex)
    		{
    			// Log but don't crash on individual scene failures
    			UiLogger.LogError($"[RefreshAllThumbnails] Failed to refresh thumbnail for scene {tileViewModel.Scene.Name}: {ex.Message}");
    		}
    	}
    }

    // From LedMappingPageViewModel.MonitorsAndSelection.cs
    private void ApplySceneToConnectedPoints(ISceneDescription oldScene)
    {
    	// Undo entries that edit scene parameters are discarded because the projectors they refer
    	// to are about to be disposed.
    	undoRedoManager.RemoveCommandsOfType<ISceneParameterCommand>();

    	// Dispose all scene projectors and clear cache
    	lock (sceneProjectorsLock)
    	{
    		foreach (var projector in sceneProjectors.Values)
    		{
    			projector.Dispose();
    		}
    		sceneProjectors.Clear();
    		renderedScenes.Clear();
    	}
    }

    // From LedMappingPageViewModel.MonitorsAndSelection.cs
    private async void EditFixtureLedGroupMappingAsync(IFixtureLogicalGroupWithPoints selectedFixtureGroup)
    {
    	if (!selectedFixtureGroup.AreFixtureDefinitionsInitialized)
    	{
    		var t = selectedFixtureGroup.InitializeFixtures();
    	}

    	var defs = selectedFixtureGroup.Fixtures
    		.Select(f => f.Definition)
    		.Distinct()
    		.ToList();

    	if (defs.Count == 0)
    	{
    		return;
    	}

    	var context = RalbenorDialogContext.ForWindow(MainWindow);
    	await popupService.ShowContentPopupAsync(new ContentPopupRequest
    	{
    		CreateContent = () => new GroupContentPopup
    		{
    			// DataContext set by popup service
    			FixtureLogicalGroupWithPoints = selectedFixtureGroup,
    		},
    		Size = new Size(600, 480),
    		CanClose = true,
    		CanMinimize = true,
    		CanMaximizeOrRestoreWindow = true,
    		Mode = RalbenorPopupMode.NonBlocking,
    		BackgroundDim = false,
    		TooliIsOpen = false,
    	}, context);
    }

    // From LedMappingPageViewModel.PixelTogglesAndCanvasAdd.cs
    private async Task LoadCanvasesFromStateWithPropertyTrackingAsync(IEnumerable<CanvasState> canvasStates, bool fullyInitialize = true)
    {
        try
        {
            await LoadCanvasesFromStateAsync(canvasStates, fullyInitialize).ConfigureAwait(true);
        }
        finally
        {
            // A reload that was requested during this load runs once the load has finished. The
            // check on the loading flag avoids starting it while another load is still in
            // progress.
            if (_canvasReloadPending && !_isLoadingCanvases)
            {
                _canvasReloadPending = false;
                ReloadPendingCanvases();
            }
        }
    }

    // From LedMappingPageViewModel.PixelTogglesAndCanvasAdd.cs
    private async void RefreshSelectionFromArranger()
    {
        await SyncSelectionFromArrangerAsync(ArrangerViewModel);
        SelectionRectangleState.RequestUpdate();
    }

    // From LedMappingPageViewModel.PixelTogglesAndCanvasAdd.cs
    private async Task LoadCanvasesFromStateAsync(IEnumerable<CanvasState> canvasStates, bool fullyInitialize = true)
    {
        using var __crashScope = CrashDetection.ThreadScope("LoadCanvasesFromState");
        Breadcrumbs.Drop("UI", "LoadCanvases.Start");

        // Prevent concurrent loading
        if (_isLoadingCanvases)
        {
            UiLogger.LogInfo("LoadCanvasesFromStateAsync: Already loading, skipping concurrent call");
            Breadcrumbs.Drop("UI", "LoadCanvases.SkipConcurrent");
            return;
        }

        // Materialize states once to prevent multiple enumeration
        var statesList = canvasStates.ToList();

        try
        {
            _isLoadingCanvases = true;

            // With full initialization, an in-place update is tried first; when it succeeds, the
            // whole teardown and rebuild below is skipped. The loading flag is already set, so a
            // second load arriving while it is awaited is skipped.
            if (fullyInitialize && await TryUpdateCanvasesInPlaceAsync(statesList).ConfigureAwait(true))
                return;

            _isFullyInitialized = false;

            // Capture runtime playback state before clearing canvases so we can restore after re-registration
            var runtimeStateSnapshot = BuildRuntimeStateSnapshot();

            // Clear bindings before removing canvases to stop BindLatest subscriptions
            ClearBindings();

            // Wait for canvas removal to complete before proceeding with initialization.
            // Without this, panel removal can be ongoing while new panels are being added,
            // causing corruption when removal finishes after initialization begins.
            var canvasesToRemove = Canvases.OfType<CanvasViewModel>().ToList();
            if (_renderingController != null)
            {
                var removalTasks = canvasesToRemove
                    .Where(c => c.RenderCanvasId != null)
                    .Select(RemoveCanvasFromRendererAsync)
                    .ToList();
                if (removalTasks.Count > 0)
                {
                    var allRemovalTask = Task.WhenAll(removalTasks);
                    // The timeout only bounds the wait. Removal tasks that are still running are
                    // not cancelled, and loading carries on after a warning.
                    var removalTimeoutTask = Task.Delay(_canvasRemovalTimeout, Services.Clock);
                    var removalCompletedTask = await Task.WhenAny(allRemovalTask, removalTimeoutTask);
                    if (removalCompletedTask == removalTimeoutTask)
                        UiLogger.LogInfo($"[WARNING] LoadCanvasesFromStateAsync: Canvas removal timed out after {_canvasRemovalTimeout.TotalSeconds}s, continuing anyway");
                }
            }

            // ActiveCanvas is cleared before the collection, so it never points at a canvas that
            // has already been removed.
            ActiveCanvas = null;
            Canvases.Clear();

            // Dispose old ViewModels after they've been removed from collection
            foreach (var oldCanvas in canvasesToRemove)
            {
                try { oldCanvas.Dispose(); }
                catch (Exception ex) { UiLogger.LogException(ex); }
            }

            var initTasks = new List<Task>();
            foreach (var canvasState in statesList.OrderBy(s => s.Order))
            {
                var canvasVm = new CanvasViewModel(canvasState, Status, Services.Dispatcher);

                if (_renderingController != null && Status != null)
                {
                    // Ensure unique canvas ID to prevent dictionary collisions
                    // This prevents state pollution where multiple canvases overwrite each other's state
                    var canvasIdString = canvasVm.Id.ToString();
                    // When the view model Id is already registered with the renderer, a fresh Guid
                    // is used for the render id instead, so RenderCanvasId may differ from Id.
                    var uniqueId = _renderingController.IsCanvasIdInUse(canvasIdString)
                        ? Guid.NewGuid().ToString()
                        : canvasIdString;
                    canvasVm.RenderCanvasId = uniqueId;

                    // These values are copied into locals before the background lambda runs, so
                    // the lambda sees the values as they were during this loop iteration.
                    var controller = _renderingController;
                    var soloPointSnapshot = CaptureSoloPointSnapshot(canvasVm, canvasState);
                    var isActive = canvasState.IsActive;
                    var isPaused = canvasVm.IsPaused;
                    var contentElapsedTime = canvasVm.ContentElapsedTime;
                    var canvasId = canvasVm.Id;

                    // Each canvas is registered and initialized on background work; the returned
                    // tasks are collected so the load can wait on all of them together, bounded by
                    // the same timeout used for removal.
                    var initTask = Services.BackgroundWork.Run(async () =>
                    {
                        // The rendering state change is not awaited; the canvas state is read
                        // right after it, and if no state is registered yet the snapshot restore
                        // is skipped for this canvas.
                        _ = controller.ChangeRenderingState(uniqueId);

                        if (controller.GetCanvasState(uniqueId) is not { } registeredState)
                        {
                            Debug.WriteLine($"[SNAPSHOT] GetCanvasState returned null for '{uniqueId}' - skipping snapshot restore");
                            return;
                        }

                        // The registered state is cloned and edited, then handed back through
                        // ReplaceCanvasState, so the controller's own instance is never modified
                        // in place.
                        var snapshotState = CloneCanvasState(registeredState);

                        // Restore per-canvas playback state from snapshot (isPaused, playback mode)
                        if (runtimeStateSnapshot.TryGetValue(canvasId, out var snapshot))
                        {
                            snapshotState.IsPaused = isPaused;
                            snapshotState.PlaybackMode = snapshot.mode;
                            snapshotState.CurrentTime = contentElapsedTime;
                            snapshotState.ElapsedTime = contentElapsedTime;
                        }

                        controller.ReplaceCanvasState(uniqueId, snapshotState);

                        // The solo point replacement runs after the playback restore, so when a
                        // solo snapshot exists, the state it supplies is the one the controller
                        // ends up holding.
                        if (soloPointSnapshot != null)
                            controller.ReplaceCanvasState(uniqueId, CloneSoloPointState(soloPointSnapshot));

                        try
                        {
                            // Initialization is started without being awaited, so the catch here
                            // only sees exceptions thrown synchronously while starting it, and the
                            // init task can complete before initialization finishes.
                            _ = InitializeCanvasAfterRegistrationAsync(canvasVm, isActive);
                        }
                        catch (Exception ex)
                        {
                            UiLogger.LogException(ex);
                        }
                    });
                    initTasks.Add(initTask);
                }

                Canvases.Add(canvasVm);

                if (canvasState.IsActive)
                {
                    ActiveCanvas = canvasVm;
                }
            }

            // When no state is marked active, the first canvas by Order becomes active. An empty
            // state list leaves ActiveCanvas null.
            if (ActiveCanvas == null)
            {
                ActiveCanvas = Canvases.FirstOrDefault();
                if (ActiveCanvas is CanvasViewModel firstCanvas)
                {
                    firstCanvas.IsActive = true;
                }
            }

            // Wait for all canvas initialization tasks to complete
            if (initTasks.Count > 0)
            {
                Breadcrumbs.Drop("UI", "LoadCanvases.AwaitInit", $"tasks:{initTasks.Count}");
                CrashDetection.ThreadState($"AwaitCanvasInit:{initTasks.Count}");
                var allInitTask = Task.WhenAll(initTasks);
                var timeoutTask = Task.Delay(_canvasRemovalTimeout, Services.Clock);
                var completedTask = await Task.WhenAny(allInitTask, timeoutTask);
                CrashDetection.ThreadState("AfterCanvasInit");
                if (completedTask == timeoutTask)
                {
                    Breadcrumbs.Drop("UI", "LoadCanvases.TIMEOUT", $"{_canvasRemovalTimeout.TotalSeconds}s");
                    UiLogger.LogInfo($"[WARNING] LoadCanvasesFromStateAsync: Canvas initialization timed out after {_canvasRemovalTimeout.TotalSeconds}s, continuing anyway");
                }
                else
                {
                    Breadcrumbs.Drop("UI", "LoadCanvases.InitComplete");
                }
            }

            RefreshVisibilityBindings();
            NotifyArrangerOfActiveCanvasSelectionState();

            // The fully-initialized flag is set after the init wait finishes or times out, so a
            // timed-out canvas may still be initializing when it is set.
            _isFullyInitialized = true;

            await LoadAssetSelectionStateFromShowAsync().ConfigureAwait(true);

            UpdateSharedRigLayoutAvailability();

            // Notify UI that SharedRigLayout availability may have changed
            this.RaisePropertyChanged(nameof(UseSharedRigLayout));

            // UpdateIsEditable runs with the programmatic flag set, and the finally always clears
            // it, even if the update throws.
            _isProgrammaticChange = true;
            try
            {
                UpdateIsEditable();
            }
            finally
            {
                _isProgrammaticChange = false;
            }

            // Ensure non-active server canvases are paused
            foreach (CanvasViewModel canvasVm in Canvases.OfType<CanvasViewModel>())
            {
                if (canvasVm == ActiveCanvas)
                    continue;

                PauseServerCanvasIfNeeded(canvasVm);
            }

            // At end of LoadCanvasesFromStateAsync, after all canvases are initialized:
            if (ActiveCanvas is CanvasViewModel finalCanvas && _renderingController is not null && finalCanvas.RenderCanvasId is not null)
            {
                var renderCanvasId = finalCanvas.RenderCanvasId;
                // The anchor and marker updates are deferred to a background-priority UI post.
                // They are skipped if the canvas is no longer registered by the time the post
                // runs.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_renderingController?.GetCanvasState(renderCanvasId) is null)
                        return;

                    UpdateAnimationMarkersForSelection();
                    UpdatePixelAnchorsForSelection();
                    UpdateFixtureAnchorBounds();
                }, DispatcherPriority.Background);
            }

            Breadcrumbs.Drop("UI", "LoadCanvases.Complete");
        }
        finally
        {
            // The loading flag is cleared even when loading throws, so a later load is not skipped
            // forever.
            _isLoadingCanvases = false;
            CrashDetection.ThreadState("Idle");
        }
    }

    // From LedMappingPageViewModel.CanvasEdits.cs
    /// <summary>
    /// Keeps every fixture that a management group still lists or that is selected on the pixel
    /// grid, and deletes each engine presenter whose instance id is in neither set.
    /// </summary>
    private async Task PerformRefreshAsync(CancellationToken token)
    {
        var currentFixtureIds = new HashSet<Guid>();

        // Add fixture IDs from management panel GroupViewModels
        var managementGroups = FixtureLogicalGroupsWithPoints?.Where(g => g.Group != null).Select(g => g.Group).ToList()
                               ?? new List<IFixturesLogicalGroupViewModel>();

        foreach (var group in managementGroups)
            foreach (var fixtureId in group.Fixtures)
                currentFixtureIds.Add(fixtureId);

        // Snapshot the pixel array once so the store's volatile reader isn't hit
        // on every iteration (and the grid can't change underneath us while we scan).
        var pixels = Services.LedPixelStore.Pixels;
        var pixelCount = Services.LedPixelStore.Count;

        // Build the set of fixtures already captured by the management panel.
        var managedIds = new HashSet<Guid>();
        if (FixtureLogicalGroupsWithPoints != null)
            foreach (var dataGroup in FixtureLogicalGroupsWithPoints)
                foreach (var fixtureId in dataGroup.Group.Fixtures)
                    managedIds.Add(fixtureId);

        for (var i = 0; i < pixelCount; i++)
        {
            // Selected pixels add their fixture only when no group already claims it. A fixture
            // that is both grouped and selected is already in the set from the groups above.
            if (pixels[i].IsSelected && !managedIds.Contains(pixels[i].FixtureId))
                currentFixtureIds.Add(pixels[i].FixtureId);
        }

        // With no groups and no selected pixels, nothing is pruned, so an empty refresh never
        // deletes every presenter.
        if (managementGroups.Count == 0 && currentFixtureIds.Count == 0)
        {
            // Debug is stopped only when the structure is editable. In either mode the method
            // returns here without touching the presenters.
            if (Services.ModeService.IsStructureEditable)
                await StopDebugAsync(token); // Only stop debug if we're in a mode where we should rebuild
            return;
        }

        // A null engine gives an empty list, so nothing is deleted.
        var stalePresenters = (Engine?.Presenters.Values ?? Enumerable.Empty<FixturePresenter>())
                                  .Where(p => !currentFixtureIds.Contains(p.InstanceId))
                                  .ToList();

        if (stalePresenters.Count > 0)
        {
            // Resumes off the captured context, so any code added after this await must not touch
            // UI-bound state.
            await _fixtureDeletionService.DeleteFixturesAsync(stalePresenters).ConfigureAwait(false);
        }
    }

    // From LedMappingPageViewModel.CommitsAndDeletes.cs
    private async Task ApplyToSelectionAsync(object value)
    {
        var selection = GetEditableSelection();
        // An empty selection produces no edit.
        if (selection.Count <= 0)
            return;

        await ApplyEditAsync(sessionId => new LedMappingEditBundle(sessionId, selection, value));
    }
}
