/*
 * On every UI frame tick, copies merged output into preview state for whichever main-window tab is
 * selected. Tab index 0 pushes each fader's merged DMX value and active source into its view
 * model, and tab index 4 copies merged LED colors into the pixel store. No tab is refreshed while
 * the merge service reports Stopped or Error. Fader refresh is limited to visible faders, except
 * on every fifth pass, which covers all faders. Dispose removes the frame subscription.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Merge;
using RALBENOR.Models;
using RALBENOR.Rendering.Core;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Services;

/// <summary>
/// Lightweight per-frame output refresh for UI preview state.
/// Copies merged DMX values into the faders while the faders tab is shown, and merged
/// LED colors into the pixel preview while the LED tab is shown.
/// </summary>
public sealed class OutputDisplayRefresher : IDisposable
{
    /// <summary>
    /// The counter is incremented before the check, so passes 5, 10, 15 and so on refresh every
    /// fader, and the other passes refresh only the visible ones.
    /// </summary>
    private const int FullResRefreshInterval = 5;
    /// <summary>
    /// Channels per universe, used to split a zero-based channel index into a universe and an
    /// address within it.
    /// </summary>
    private const int DmxSize = 512;

    private readonly IShowManager _showManager;
    private readonly IMainWindowViewModel _mainWindowViewModel;
    /// <summary>
    /// Both providers are invoked on each frame, so a merge service or LED engine that appears or
    /// changes later is picked up, and either one may return null.
    /// </summary>
    private readonly Func<IMergeService?> _mergeServiceProvider;
    private readonly Func<LedMergeEngine?> _ledMergeEngineProvider;
    private readonly IVisibleFaderTracker? _visibleFaderTracker;
    private readonly LedPixelStore? _ledPixelStore;
    private readonly IDisposable _subscription;
    /// <summary>
    /// Counts only fader passes that reached a merged frame, not every tick.
    /// </summary>
    private int _frameCounter;

    public OutputDisplayRefresher(
        IUiTickService uiTicks,
        IShowManager showManager,
        IMainWindowViewModel mainWindowViewModel,
        Func<IMergeService?> mergeServiceProvider,
        Func<LedMergeEngine?> ledMergeEngineProvider,
        IVisibleFaderTracker? visibleFaderTracker,
        LedPixelStore? ledPixelStore)
    {
        Guard.IsNotNull(uiTicks);
        Guard.IsNotNull(showManager);
        Guard.IsNotNull(mainWindowViewModel);
        Guard.IsNotNull(mergeServiceProvider);
        Guard.IsNotNull(ledMergeEngineProvider);

        _showManager = showManager;
        _mainWindowViewModel = mainWindowViewModel;
        _mergeServiceProvider = mergeServiceProvider;
        _ledMergeEngineProvider = ledMergeEngineProvider;
        _visibleFaderTracker = visibleFaderTracker;
        _ledPixelStore = ledPixelStore;
        _subscription = uiTicks.OnFrame(OnFrame);
    }

    public void Dispose()
    {
        _subscription.Dispose();
    }

    private void OnFrame()
    {
        var mergeService = _mergeServiceProvider.Invoke();
        // A null merge service does not stop the frame here; LED sync can still run, while fader
        // sync returns on null.
        if (mergeService is not null && mergeService.State is MergeState.Stopped or MergeState.Error)
        {
            return;
        }

        switch (_mainWindowViewModel.TabSelectedIndex)
        {
            case 0:
                TrySyncFaderUiFromMerge(mergeService);
                return;

            // The LED tab is handled only when a pixel store was supplied.
            case 4 when _ledPixelStore is not null:
                TrySyncLedUiPixels();
                break;
        }
    }

    private void TrySyncFaderUiFromMerge(IMergeService? mergeService)
    {
        var faders = _showManager.LoadedShow?.Faders ?? Array.Empty<IFaderViewModel>();
        if (faders.Count == 0 || mergeService is null)
            return;

        var snapshot = mergeService.GetDisplaySnapshot();
        if (snapshot.FrameNumber == 0)
            return; // No merged frame yet — leave faders at their current state.

        var renderSnapshot = mergeService.GetSourceSnapshot();

        // While faders are visible, only the visible ones are refreshed, except on every
        // FullResRefreshInterval-th frame, which refreshes all faders.
        _frameCounter++;
        var useLightweightPreview = false;
        var visibleFaderTracker = _visibleFaderTracker;
        if (visibleFaderTracker?.HasVisibleFaders == true
            && _frameCounter % FullResRefreshInterval != 0)
        {
            useLightweightPreview = true;
        }

        foreach (var fader in faders)
        {
            int dmxAddr = fader.DmxAddress;
            // The null-forgiving operator holds because useLightweightPreview is set only when the
            // tracker is non-null.
            if (useLightweightPreview && !visibleFaderTracker!.IsVisible(dmxAddr))
                continue;

            // Use ZERO-BASED indexing to match the merge service buffers.
            int channelIndex = dmxAddr - 1; // DMX address 1 maps to 0
            // For example, DMX address 513 gives index 512, which is universe 1, address 0.
            int outputIndex = channelIndex / DmxSize;
            int outputAddress = channelIndex % DmxSize;

            // Address 0 or below gives a negative index, and addresses beyond the universes in the
            // snapshot are skipped.
            if (channelIndex < 0 || outputIndex >= snapshot.UniverseCount)
                continue;

            byte dmxVal = snapshot.GetValue(outputIndex, outputAddress);
            var (activeSource, _) = renderSnapshot.GetActiveSource(outputIndex, outputAddress);
            fader.ApplyRenderState(dmxVal, activeSource);
        }
    }

    private void TrySyncLedUiPixels()
    {
        var pixelStore = _ledPixelStore;
        if (pixelStore is null)
            return;

        var pixels = pixelStore.Pixels;
        int ledCount = pixelStore.Count;
        // Pixels must hold at least Count entries, since the copy loop below indexes up to that
        // count.
        if (ledCount == 0 || pixels.Length < ledCount)
            return;

        var mergeEngine = _ledMergeEngineProvider.Invoke();
        var snapshot = mergeEngine?.GetOutputSnapshot();
        if (snapshot is null || !snapshot.HasData)
        {
            return;
        }

        // Only pixels present in both the snapshot and the store are written.
        int transferredPixelCount = Math.Min(snapshot.Count, ledCount);
        var red = snapshot.Red.Span;
        var green = snapshot.Green.Span;
        var blue = snapshot.Blue.Span;
        var hasContributions = snapshot.HasContributions.Span;

        for (int i = 0; i < transferredPixelCount; i++)
        {
            if (hasContributions[i])
            {
                // The shift keeps the upper eight bits of each channel, so 65535 becomes 255 and
                // 128 becomes 0.
                pixels[i].R = (byte)(red[i] >> 8);
                pixels[i].G = (byte)(green[i] >> 8);
                pixels[i].B = (byte)(blue[i] >> 8);
            }
        }
        // Pixels without contributions keep their last-known color.
    }
}
