/*
 * Timing and allocation scopes meant to wrap a region in a using block. Each one captures
 * ClaudeAnalytics.IsEnabled and a starting Stopwatch timestamp or allocation count when it is
 * constructed. On Dispose it computes the difference and passes it to a ClaudeAnalytics Record
 * method. When analytics is disabled at construction, no clock or GC counter is read and Dispose
 * returns at once. ProfileScope also pushes a path frame on construction and pops it after
 * recording, so nested profile scopes must be disposed in the reverse order of creation.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace RALBENOR.Utils.Analytics;

/// <summary>
/// Scope for measuring hierarchical method timing.
/// </summary>
public readonly struct ProfileScope : IDisposable
{
	private readonly string _path;
	private readonly string _component;
	private readonly int _depth;
	private readonly long _startTimestamp;
	private readonly bool _enabled;
	private readonly bool _pushedFrame;

	/// <summary>
	/// Enabled is sampled once here, so a frame pushed while enabled is still popped in Dispose
	/// even if analytics is switched off in between. With pushFrame false, no frame is pushed and
	/// the given path is recorded unchanged.
	/// </summary>
	internal ProfileScope(string path, string component, int depth, bool pushFrame = true)
	{
		_path = path;
		_component = component;
		_depth = depth;
		_enabled = ClaudeAnalytics.IsEnabled;
		_pushedFrame = pushFrame;
		_startTimestamp = _enabled ? Stopwatch.GetTimestamp() : 0;
		if (_enabled && _pushedFrame) ClaudeAnalytics.PushProfileScope(path);
	}

	public void Dispose()
	{
		if (!_enabled) return;
		// Converts ticks to milliseconds: with a Frequency of 10,000,000, a difference of 25,000
		// ticks gives 2.5 ms.
		var elapsed = (double)(Stopwatch.GetTimestamp() - _startTimestamp) / Stopwatch.Frequency * 1000.0;
		// The hierarchy path is read before PopProfileScope, while this scope's own frame is still
		// on the stack; an empty result falls back to the constructor's path.
		string measuredHierarchyPath = _pushedFrame ? ClaudeAnalytics.GetCurrentProfilePath() : _path;
		ClaudeAnalytics.RecordMethodTiming(string.IsNullOrEmpty(measuredHierarchyPath) ? _path : measuredHierarchyPath, _component, _depth, elapsed);
		if (_pushedFrame) ClaudeAnalytics.PopProfileScope();
	}
}

/// <summary>
/// High-precision scope for measuring individual contributor execution time and allocations.
/// 
/// <para><b>Performance Cost:</b></para>
/// <para>Zero-allocation struct. When disabled (ClaudeAnalytics.IsEnabled == false), this is a complete no-op.</para>
/// 
/// <para><b>Example Usage:</b></para>
/// <code>
/// using (new ContributorTimingScope("TransportOverlay.Fade"))
/// {
///     // Contributor execution happens here
/// }
/// </code>
/// </summary>
public readonly struct ContributorTimingScope : IDisposable
{
	private readonly string _contributorName;
	private readonly long _startTimestamp;
	private readonly long _startAllocatedBytes;
	private readonly bool _enabled;

	/// <summary>
	/// Initializes a new contributor timing scope.
	/// </summary>
	/// <param name="contributorName">Unique name for this contributor (e.g., "TransportOverlay.Fade").</param>
	public ContributorTimingScope(string contributorName)
	{
		_contributorName = contributorName;
		_enabled = ClaudeAnalytics.IsEnabled;
		_startTimestamp = _enabled ? Stopwatch.GetTimestamp() : 0;
		_startAllocatedBytes = _enabled ? GC.GetAllocatedBytesForCurrentThread() : 0;
	}

	public void Dispose()
	{
		if (!_enabled)
		{
			return;
		}

		double elapsedUs = (double)(Stopwatch.GetTimestamp() - _startTimestamp) / Stopwatch.Frequency * 1000000.0;
		// Counts only bytes allocated on the calling thread; the same 25,000-tick difference
		// yields 2,500 microseconds here.
		long allocatedBytes = GC.GetAllocatedBytesForCurrentThread() - _startAllocatedBytes;

		ClaudeAnalytics.RecordContributor(_contributorName, elapsedUs, allocatedBytes);
	}
}

/// <summary>
/// High-precision scope for measuring frame-level phase durations.
/// </summary>
public readonly struct FramePhaseTimingScope : IDisposable
{
	private readonly string _phaseName;
	private readonly long _startTimestamp;
	private readonly long _startAllocatedBytes;
	private readonly bool _enabled;

	public FramePhaseTimingScope(string phaseName)
	{
		_phaseName = phaseName;
		_enabled = ClaudeAnalytics.IsEnabled;
		_startTimestamp = _enabled ? Stopwatch.GetTimestamp() : 0;
		_startAllocatedBytes = _enabled ? GC.GetAllocatedBytesForCurrentThread() : 0;
	}

	public void Dispose()
	{
		if (!_enabled)
		{
			return;
		}

		double elapsedUs = (double)(Stopwatch.GetTimestamp() - _startTimestamp) / Stopwatch.Frequency * 1000000.0;
		long allocatedBytes = GC.GetAllocatedBytesForCurrentThread() - _startAllocatedBytes;

		ClaudeAnalytics.RecordFramePhase(_phaseName, elapsedUs, allocatedBytes);
	}
}

/// <summary>
/// Scope for measuring allocation impact of specific code regions.
/// </summary>
public readonly struct AllocationScope : IDisposable
{
	private readonly string _regionName;
	private readonly long _startAllocations;
	private readonly bool _enabled;

	public AllocationScope(string regionName)
	{
		_regionName = regionName;
		_enabled = ClaudeAnalytics.IsEnabled;
		// A process-wide, imprecise total, so allocations made by other threads during the region
		// are included.
		_startAllocations = _enabled ? GC.GetTotalAllocatedBytes(precise: false) : 0;
	}

	public void Dispose()
	{
		if (!_enabled)
		{
			return;
		}

		long endAllocations = GC.GetTotalAllocatedBytes(precise: false);
		long allocated = endAllocations - _startAllocations;

		// A zero or negative difference is not recorded.
		if (allocated > 0)
		{
			ClaudeAnalytics.RecordAllocation(_regionName, allocated);
		}
	}
}
