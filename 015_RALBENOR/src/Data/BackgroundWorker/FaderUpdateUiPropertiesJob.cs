using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Merge;
using RALBENOR.Models;
using RALBENOR.Rendering.Core;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
/// Pushes merge output into fader view models and LED pixels on the UI thread; only the active
/// tab's controls are updated.
/// </summary>
public class FaderUpdateUiPropertiesJob : IJob
{
	private readonly IMainWindowViewModel _mainWindowViewModel;
	private readonly IShowManager _showManager;
	private readonly Func<IMergeService?> _mergeServiceProvider;
	private readonly Func<LedMergeEngine?> _ledMergeEngineProvider;
	private readonly IVisibleFaderTracker? _visibleFaderTracker;
	private readonly LedPixelStore? _ledPixelStore;
	private readonly ITimingProvider _timingProvider;

	// FADER OPTIMIZATION: Counter for occasional full updates to handle missed track-off events
	private int _fullUpdateCounter;
	/// <summary>
	/// Visible-only ticks can miss a fader that went off-screen without an event; every fifth tick
	/// refreshes all of them.
	/// </summary>
	private const int FullUpdateInterval = 5; // Do a full update every 5th tick
	
	// UI-THREAD SERIALIZATION: Prevent multiple concurrent UI updates
	private volatile bool _uiUpdateInProgress = false;

	public FaderUpdateUiPropertiesJob(IShowManager showManager, IMainWindowViewModel mainWindowViewModel, Func<IMergeService?> mergeServiceProvider, Func<LedMergeEngine?> ledMergeEngineProvider, IVisibleFaderTracker? visibleFaderTracker = null, LedPixelStore? ledPixelStore = null)
	{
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
		_timingProvider = new AvaloniaTimingProvider();
		
		// FADER OPTIMIZATION: Subscribe to track-off events for immediate fader update
		if (_visibleFaderTracker != null)
		{
			_visibleFaderTracker.VisibilityChanged += OnFaderVisibilityChanged;
		}
	}

	public ValueTask WorkStepAsync(CancellationToken cancellationToken)
	{
		// IMMEDIATE skip if window is minimized (not visible to user)
		if (_mainWindowViewModel.IsWindowMinimized)
		{
			return ValueTask.CompletedTask;
		}

		// SKIP entire UI update if another one is already in progress
		// This prevents UI-thread congestion from overlapping updates
		if (_uiUpdateInProgress)
		{
			return ValueTask.CompletedTask;
		}

		// The flag is set before dispatch and cleared by PerformUiUpdate, so ticks that fire while
		// a dispatched update is still queued or running are dropped instead of piling up.
		_uiUpdateInProgress = true;

		// UI-THREAD ARCHITECTURE: Dispatch to UI thread for ALL property updates
		_timingProvider.ExecuteInUIThread(PerformUiUpdate);
		
		return ValueTask.CompletedTask;
	}

	/// <summary>
	/// Performs the actual UI update - called on UI thread.
	/// Always clears the _uiUpdateInProgress flag when done.
	/// </summary>
	private void PerformUiUpdate()
	{
		try
		{
			UpdateUi();
		}
		finally
		{
			// Cleared in finally so one failing update cannot block every later tick.
			_uiUpdateInProgress = false;
		}
	}

	/// <summary>
	/// Synchronous UI update method. Called on UI thread.
	/// </summary>
	public void UpdateUi()
	{
		// Update faders on Faders tab (index 0)
		if (_mainWindowViewModel.TabSelectedIndex == 0)
		{
			UpdateFaders();
		}
		// Update renderer on 2D/3D Renderer tab (index 4)
		if (_mainWindowViewModel.TabSelectedIndex == 4)
		{
			UpdateLedPoints();
		}
	}



	public void UpdateFaders()
	{
		var faders = _showManager.SelectedShow?.Faders ?? Array.Empty<IFaderViewModel>();
		int count = faders.Count;
		if (count == 0) return;

		// Get merge service directly
		var mergeService = _mergeServiceProvider();
		// A null merge service is not rejected here; the snapshot check below catches it because
		// GetSnapshot is then never called.
		if (mergeService?.State is MergeState.Disposing or MergeState.Disposed) return;

		// IMMUTABLE MERGE SNAPSHOT - gets all values at once from merge thread's frame
		var outputSnapshot = mergeService?.GetSnapshot();

		// Skip if no frame has been produced yet
		if (outputSnapshot == null || outputSnapshot.FrameNumber == 0)
		{
			return;
		}

		// SOURCE SNAPSHOT: Used for tracking value origin
		var sourceSnapshot = mergeService?.GetSourceSnapshot();

		_fullUpdateCounter++;
		
		// FADER OPTIMIZATION: Check if we have visible faders
		var visibilityTracker = _visibleFaderTracker;
		bool hasVisibleFaders = visibilityTracker?.HasVisibleFaders == true;
		
		// Do a full update every 5th tick, OR if no faders are tracked as visible
		bool doFullUpdate = !hasVisibleFaders || (_fullUpdateCounter % FullUpdateInterval == 0);

		// UI THREAD OPTIMIZATION: Single property per fader with render state
		for (int i = 0; i < count; i++)
		{
			var fader = faders[i];
			int address = fader.DmxAddress;
			
			// Skip invisible faders during tracked-only tick
			if (hasVisibleFaders && !doFullUpdate && !visibilityTracker!.IsVisible(address))
			{
				continue;
			}
			
			// Convert 1-based DMX address to 0-based universe/channel from OUTPUT
			int dmxIndex = address - 1;
			// 512 channels per universe: address 513 gives index 512, universe 1, channel 0.
			int universe = dmxIndex / 512;
			int channel = dmxIndex % 512;

			// Address 0 or below gives a negative index and is skipped, as is any universe beyond
			// the snapshot.
			if (dmxIndex < 0 || universe >= outputSnapshot.UniverseCount) continue;

			// Get OUTPUT value from snapshot
			double value = outputSnapshot.GetValue(universe, channel);
			
			// Get SOURCE type from source snapshot
			var source = sourceSnapshot?.GetActiveSource(universe, channel).Source ?? SourceType.None;

			// Single batched update of both value and render state
			fader.ApplyRenderState(value, source);
		}
	}
	
	/// <summary>
	/// Handles immediate update when a fader becomes visible/hidden,
	/// dispatched to UI thread.
	/// </summary>
	private void OnFaderVisibilityChanged(IReadOnlySet<int> changedAddresses)
	{
		// Visibility changes are dispatched asynchronously so the event raiser does not wait on
		// the UI thread.
		if (changedAddresses.Count == 0) return;
		
		_timingProvider.ExecuteInUIThreadAsync(
			() => UpdateChangedFaders(changedAddresses), 
			CancellationToken.None);
	}
	
	/// <summary>
	/// Updates only the faders that changed visibility.
	/// Called on UI thread only.
	/// </summary>
	private void UpdateChangedFaders(IReadOnlySet<int> addresses)
	{
		// Check if faders tab is active
		if (_mainWindowViewModel.TabSelectedIndex != 0) return;
		
		var faders = _showManager.SelectedShow?.Faders ?? Array.Empty<IFaderViewModel>();
		
		// Get merge service directly
		var mergeService = _mergeServiceProvider();
		if (mergeService == null) return;
		if (mergeService.State is MergeState.Disposing or MergeState.Disposed) return;
		
		var outputSnapshot = mergeService.GetSnapshot();
		
		if (outputSnapshot == null || outputSnapshot.FrameNumber == 0) return;

		// Unlike UpdateFaders, the source snapshot is used here without a null check.
		var sourceSnapshot = mergeService.GetSourceSnapshot();
		
		foreach (var fader in faders)
		{
			if (!addresses.Contains(fader.DmxAddress)) continue;
			
			int dmxIndex = fader.DmxAddress - 1;
			int universe = dmxIndex / 512;
			int channel = dmxIndex % 512;

			if (dmxIndex >= 0 && universe < outputSnapshot.UniverseCount)
			{
				double value = outputSnapshot.GetValue(universe, channel);
				var source = sourceSnapshot.GetActiveSource(universe, channel).Source;
				fader.ApplyRenderState(value, source);
			}
		}
	}

	/// <summary>
	/// Updates LED points in the renderer with LED merge engine output.
	/// Uses USHORT engine output and only updates pixels that have contributions.
	/// </summary>
	public void UpdateLedPoints()
	{
		// Skip updates when merge engine is disposing or disposed
		var mergeService = _mergeServiceProvider();
		if (mergeService?.State is MergeState.Disposing or MergeState.Disposed) return;

		// LED-MERGE-ENGINE: Apply LED Merge Engine values to the pixel store
		var store = _ledPixelStore;
		if (store == null) return;

		var pixels = store.Pixels;
		int count = store.Count;
		// A store whose array is shorter than its count is treated as not ready.
		if (count == 0 || pixels.Length < count) return;

		// Get LED merge engine output snapshot
		var ledEngine = _ledMergeEngineProvider();
		if (ledEngine == null) return;

		var snapshot = ledEngine.GetOutputSnapshot();
		if (!snapshot.HasData) return;

		// Compute min count, convert USHORT→byte in-place
		int ledCount = Math.Min(snapshot.Count, count);
		var r16 = snapshot.Red.Span;
		var g16 = snapshot.Green.Span;
		var b16 = snapshot.Blue.Span;
		var hasContrib = snapshot.HasContributions.Span;
		
		for (int i = 0; i < ledCount; i++)
		{
			// Only update if contributions exist (otherwise stale engine output)
			if (hasContrib[i])
			{
				// Convert USHORT → byte for UI: Take upper 8 bits
				pixels[i].R = (byte)(r16[i] >> 8);
				pixels[i].G = (byte)(g16[i] >> 8);
				pixels[i].B = (byte)(b16[i] >> 8);
			}
			// If !HasContributions[i], keep current (preserve last state)
		}
	}
}
