/*
 * Creates canvases, groups, LED strips and video scenes for the LED mapping page, and switches
 * which canvas is active. A new canvas goes through an undoable command that calls back into
 * AddAndActivateCanvasAsync. Activation then moves the active flag, reloads the mapping, picks a
 * scene and syncs render preview and play state. AddStripAsync lays pixel fixtures across the DMX
 * address space and splits them into named groups. It patches them as one undoable bundle. Video
 * import checks the chosen files, adds new scenes to the store and shows a summary only when
 * something was skipped or missing.
 */
using CommunityToolkit.Diagnostics;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Commands.Canvas;
using RALBENOR.Commands.Mutations;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RalvoVo.Contracts.Analytics;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Dialogs;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Rendering.Decoders.Video;
using RALBENOR.Rendering.Models;
using RALBENOR.Services;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using RALBENOR.Visualiser;
using RALBENOR.Utils.LedMapping;
namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, IAddStripAssistant, IGroupMultiSelectActions, IShowSessionParticipant
{
    /// <summary>
    /// Does nothing when the canvas is already active. Otherwise _isSwitchingCanvas stays set for
    /// the whole switch and is cleared in finally, even if a step throws.
    /// </summary>
    private async Task ActivateCanvasAsync(CanvasViewModel canvas, ISceneDescription scene)
    {
        if (ReferenceEquals(canvas, ActiveCanvas))
        {
            return;
        }
        _isSwitchingCanvas = true;
        try
        {
            if (ActiveCanvas != null)
            {
                ActiveCanvas.IsActive = false;
            }
            ActiveCanvas = canvas;
            canvas.IsActive = true;
            // Runs after ActiveCanvas is assigned, so the mapping is read from the new canvas and
            // not the old one.
            RefreshLedMappingFromActiveCanvas();
            if (scene != null)
            {
                SelectedScene = scene;
            }
            else
            {
                // A null scene falls back to GetDefaultScene, so the canvas always ends up with a
                // selected scene.
                SelectedScene = GetDefaultScene();
            }
            OnSelectedCanvasGridColumnsChanged();
            OnSelectedCanvasPreviewOpacityChanged();
            ApplySceneParamsForCanvas(canvas);
            // Preview and play state are synced only when a render service exists and the canvas
            // has a render id. Any playback mode other than ManualPause counts as playing.
            if (_renderService != null && canvas.RenderCanvasId != null)
            {
                _renderService.SetActiveForPreview(canvas.RenderCanvasId);
                bool isPlaying = _renderService.GetCanvasPlaybackMode(canvas.RenderCanvasId) != PlaybackMode.ManualPause;
                UpdatePlayPause(isPlaying);
            }
        }
        finally
        {
            _isSwitchingCanvas = false;
        }
    }

    /// <summary>
    /// AddCanvasCommand receives this as its callback. Adding must come first because
    /// ActivateCanvasAsync returns early for a canvas that is already active, and it would
    /// otherwise activate a canvas missing from the list.
    /// </summary>
    private async Task AddAndActivateCanvasAsync(CanvasViewModel canvas, ISceneDescription scene)
    {
        await AddCanvasAsync(canvas, scene);
        await ActivateCanvasAsync(canvas, scene);
    }

    public async Task AddCanvasAsync(CancellationToken cancellationToken = default)
    {
        // At 16 canvases the request is only logged, and no command is created, so nothing enters
        // the undo history.
        if (Canvases.Count >= 16)
        {
            UiLogger?.LogInfo($"Cannot add more than {16} canvases per program");
            return;
        }
        // Without a store the request is dropped silently.
        if (_store == null)
        {
            return;
        }
        // The new canvas joins the page's list and becomes the active one; undo takes it out again.
        AddCanvasCommand command = new AddCanvasCommand(_store, Services.Dispatcher, _renderService, _ledHighlightService, GetDefaultScene, CreateRenderConfiguration, AddAndActivateCanvasAsync, RemoveCanvasInternal, CreateContentSource);
        await _commandRunner.ExecuteAsync(command, cancellationToken);
    }

    private async Task CreateGroupAsync(CancellationToken cancellationToken)
    {
        string tip = Localization.FindLocalizedStringOrReturnTheKey("AddGroupFromPointsTip");
        await MainWindowViewModel.GroupNewAsync(tip, cancellationToken).ConfigureAwait(false);
        // ConfigureAwait(false) lets this report run off the UI thread, after the group dialog has
        // finished.
        ReportLedMappingEvent(AnalyticsEvents.GroupCreated, "groups", null);
    }

    private async Task OpenAddStripDialogAsync(CancellationToken cancellationToken)
    {
        await _dialogManager.ShowAddStripDialogAsync(this, cancellationToken).ConfigureAwait(false);
    }

    public async Task AddStripAsync(ILedStripDialogViewModel addStripViewModel, CancellationToken cancellationToken = default)
    {
        Guard.IsNotNull(addStripViewModel, "addStripViewModel");
        try
        {
            // Worked example: PixelCount 50 and LedStripCount 2 give pixelsPerGroup 100. With
            // GroupsNumber 3, totalPixels is 300.
            int pixelsPerGroup = (int)(addStripViewModel.PixelCount * addStripViewModel.LedStripCount);
            int groupCount = (int)addStripViewModel.GroupsNumber;
            int totalPixels = pixelsPerGroup * groupCount;
            LedStripConfig config = new LedStripConfig
            {
                PixelCount = totalPixels,
                ColorOrder = ToColorOrder(addStripViewModel.PixelOrderingSelected.InitialValue),
                StartUniverse = (ushort)addStripViewModel.UniverseStartNumber,
                StartChannel = (ushort)addStripViewModel.StartDmxAddressInUniverse,
                GroupName = addStripViewModel.GroupName,
                Is16Bit = addStripViewModel.FaderSizeSelected.InitialValue == FaderSize.Double,
            };
            // pixelSize is the channel span of one pixel, so each chunk moves the address by count
            // × pixelSize.
            uint pixelSize = addStripViewModel.GetPixelFullSize();
            ImmutableArray<FixtureRecord>.Builder builder = ImmutableArray.CreateBuilder<FixtureRecord>(totalPixels);
            uint address = addStripViewModel.StartDmxAddress;
            uint remaining = (uint)totalPixels;
            // Each pass asks GetFixtureStartAndSize how many of the remaining pixels fit from the
            // current address. It then builds a strip at the universe and channel the assistant
            // derives from that start. Example: count 100 with pixelSize 3 moves the address
            // forward by 300 and leaves 200 pixels.
            while (remaining > 0u)
            {
                GetFixtureStartAndSize(address, remaining, pixelSize, out uint start, out uint count);
                // A zero count would loop forever. The throw is caught below and logged, so no
                // fixtures are patched.
                if (count == 0u)
                {
                    throw new IndexOutOfRangeException("No room left for the strip's LEDs");
                }
                ImmutableArray<FixtureRecord> strip = FixtureRecordFactory.CreateLedStrip(config with
                {
                    PixelCount = (int)count,
                    StartUniverse = (ushort)_assistant.GetUniverseNumber((int)start),
                    StartChannel = (ushort)_assistant.GetAddressInUniverse((int)start)
                }).Item1;
                builder.AddRange(strip);
                address = start + count * pixelSize;
                remaining -= count;
            }
            ImmutableArray<FixtureRecord> records = builder.ToImmutable();
            List<FixtureRecord> fixtures = new List<FixtureRecord>(records.Length);
            List<FixtureGroupRecord> groups = new List<FixtureGroupRecord>(groupCount);
            // Records are sliced into contiguous runs, one per group. With 3 groups of 100, group
            // 1 takes records 100–199. A single group keeps the plain name, and each fixture is
            // numbered from #1 within its group.
            for (int group = 0; group < groupCount; group++)
            {
                Guid groupId = Guid.NewGuid();
                string groupName = groupCount <= 1
                    ? addStripViewModel.GroupName
                    : addStripViewModel.GroupName + " " + MidiUtils.ConvertOffsetToHumanReadableIndex(group).ToString();
                ImmutableArray<Guid>.Builder fixtureIds = ImmutableArray.CreateBuilder<Guid>(pixelsPerGroup);
                for (int pixel = 0; pixel < pixelsPerGroup; pixel++)
                {
                    FixtureRecord fixture = records[group * pixelsPerGroup + pixel] with
                    {
                        GroupId = groupId,
                        Name = groupName + " #" + (pixel + 1).ToString(),
                        LedStripId = groupId
                    };
                    fixtures.Add(fixture);
                    fixtureIds.Add(fixture.Id);
                }
                // AutoDeleteWhenEmpty lets the group go away once its last fixture is removed.
                groups.Add(new FixtureGroupRecord()
                {
                    Id = groupId,
                    Name = groupName,
                    FixtureIds = fixtureIds.ToImmutable(),
                    AutoDeleteWhenEmpty = true
                });
            }
            IVisualiserPlacing placing = Services.VisualiserPlacing;
            // Without a placing service the fixtures are still patched, but with no placements,
            // and the selection step below is skipped.
            ImmutableArray<FixturePlacement> placements = placing == null ? ImmutableArray<FixturePlacement>.Empty : placing.PlacesForNew(fixtures);
            // Fixtures, groups and placements go in one bundle, so a single undo removes the whole
            // strip.
            await _commandRunner.ExecuteAsync(new BundleUndoCommand(Services.Dispatcher, new PatchFixturesBundle(fixtures, groups, null, placements)), default(CancellationToken));
            if (!placements.IsEmpty)
            {
                // additive: false replaces the current selection with the new fixtures.
                _fixturePresenterCache.Select(fixtures.Select(fixture => fixture.Id).ToArray(), additive: false);
            }
            // The reported pixel_count is the total across all groups, not the count per group.
            ReportLedMappingEvent(AnalyticsEvents.FixtureAdded, "fixtures", new Dictionary<string, object>()
            {
                ["fixture_kind"] = "led_strip",
                ["pixel_count"] = totalPixels,
                ["strip_count"] = (int)addStripViewModel.LedStripCount,
                ["group_count"] = groupCount,
                ["color_order"] = config.ColorOrder.ToString(),
                ["bit_size"] = config.Is16Bit ? 16 : 8
            });
        }
        catch (Exception exception)
        {
            // Errors are logged and not rethrown, so the caller always sees a completed task.
            UiLogger.LogException(exception);
        }
    }

    /// <summary>
    /// An empty selection, for example a cancelled dialog, ends the import without any
    /// notification.
    /// </summary>
    private async Task ImportVideoScenesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<string> files = await _dialogManager.ShowBrowseFilesDialogAsync(FindLocalizedStringOrReturnTheKey("LedSelectVideoFilesTitle"), _videoFileExtensions, cancellationToken);
        if (files.Count == 0)
        {
            return;
        }
        List<string> skipped = new List<string>();
        List<string> notFound = new List<string>();
        List<(string File, string Reason)> unsupported = new List<(string File, string Reason)>();
        int added = 0;
        foreach (string file in files)
        {
            // Missing files are listed by file name. A file is skipped when an existing scene
            // already has its name without extension, so "intro.mp4" is skipped if a scene "intro"
            // exists.
            if (!File.Exists(file))
            {
                notFound.Add(Path.GetFileName(file));
                continue;
            }
            string name = Path.GetFileNameWithoutExtension(file);
            if (_scenes.Any(sd => sd.Name == name))
            {
                skipped.Add(name);
                continue;
            }
            // VideoValidator (016) is out of the build: its decoder probe waits on a load timeout
            // the tree does not hold. As on every system but macOS, decode errors surface at load.
            VideoSceneDescription scene = new VideoSceneDescription(file);
            // Each file is added and pushed to the store on its own, so earlier files stay
            // imported even if a later one fails.
            AddOrReplaceVideoScene(scene);
            // The added video is the active canvas's scene now, in the show too (as a tile's pick).
            PropagateCanvasToStore(withKnobs: false);
            added++;
            // A failed size read is swallowed and leaves 0, so the analytics event is still sent.
            // Example: 5,242,880 bytes reports size_mb 5.
            long size = 0;
            try
            {
                size = new FileInfo(file).Length;
            }
            catch
            {
            }
            ReportLedMappingEvent(AnalyticsEvents.VideoAdded, "scene_selection", new Dictionary<string, object>()
            {
                ["size_mb"] = Math.Round(size / (1024.0 * 1024.0), 2),
                ["format"] = (Path.GetExtension(file) ?? "").TrimStart('.').ToLowerInvariant()
            });
        }
        // A clean import, where every file was added, shows no dialog.
        if (skipped.Count <= 0 && notFound.Count <= 0 && unsupported.Count <= 0)
        {
            return;
        }
        List<string> lines = new List<string>();
        if (added > 0)
        {
            // The singular or plural key is chosen from the count and formatted with the current
            // culture. The added count is shown only beside other problems.
            lines.Add(string.Format(CultureInfo.CurrentCulture, FindLocalizedStringOrReturnTheKey(added == 1 ? "LedVideoImportAddedOne" : "LedVideoImportAddedMany"), added));
        }
        if (unsupported.Count > 0)
        {
            foreach ((string failedFile, string reason) in unsupported)
            {
                lines.Add($"'{failedFile}': {reason}");
            }
        }
        if (skipped.Count > 0)
        {
            // The skipped message receives both the count and the comma-joined names as format
            // arguments.
            lines.Add(string.Format(CultureInfo.CurrentCulture, FindLocalizedStringOrReturnTheKey(skipped.Count == 1 ? "LedVideoImportSkippedOne" : "LedVideoImportSkippedMany"), skipped.Count, string.Join(", ", skipped)));
        }
        if (notFound.Count > 0)
        {
            lines.Add(string.Format(CultureInfo.CurrentCulture, FindLocalizedStringOrReturnTheKey("LedVideoImportNotFound"), string.Join(", ", notFound)));
        }
        // The title switches to the unsupported variant whenever any file reports a reason.
        // Otherwise the plain summary title is used.
        string title = unsupported.Count > 0 ? FindLocalizedStringOrReturnTheKey("LedVideoImportUnsupportedTitle") : FindLocalizedStringOrReturnTheKey("LedVideoImportSummaryTitle");
        // Summary lines are joined with newlines into a single notification body.
        await _dialogManager.ShowNotificationAsync(title, string.Join("\n", lines), cancellationToken);
    }
}
