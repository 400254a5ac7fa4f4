#nullable enable
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace RALBENOR.Utils.Analytics;

/// <summary>
/// Real-time performance diagnostic monitor. Tracks live counters
/// independent of the analytics enable/disable state.
/// 
/// <para><b>Diagnostic Features:</b></para>
/// <para>- Cache effectiveness: Miss counts for the cache layers (Fader base, Oscillator, MIDI, VST, Audio, Programmer)</para>
/// <para>- Configuration churn: Count of configuration updates and SetState calls, with sampled caller sites</para>
/// <para>- State subscribers: Count of registered state subscribers</para>
/// 
/// <para>All Record* methods are always-on; the Start()/Stop() entry points are retained as compatibility no-ops.</para>
/// </summary>
public static class LiveDiagnosticMonitor
{
	/// <summary>
	/// The diagnostic timer and snapshot logging below are unused, so this interval has no effect.
	/// </summary>
	private const int LOG_INTERVAL_MS = 5000;

	// Config churn tracking
	private static long _configUpdateCount;
	private static long _setGlobalParameterCount;
	private static long _setChannelValueCount;
	private static ConcurrentDictionary<string, long> _callerSiteFrequency = new();
	private static volatile string? _lastConfigCaller;

	// State invalidation
	private static long _markDirtyCount;
	private static long _stateChangedSubscriberCount;

	// Cache performance
	private static long _faderBaseCacheMiss;
	private static long _oscillatorCacheMiss;
	private static long _midiCacheMiss;
	private static long _vstCacheMiss;
	private static long _audioCacheMiss;
	private static long _programmerCacheMiss;

	// Memory pressure
	private static long _lastGCCpuCount;
	private static long _lastGCGen0;
	private static long _lastGCGen1;
	private static long _lastGCGen2;
	private static long _lastHeapSizeMb;

	// Frame time tracking
	private static double _minFrameTimeMs;
	private static double _maxFrameTimeMs;
	private static int _frameTimeSampleCount;
	private static int _slowFrameCount;
	private static int _criticalFrameCount;

	// Thread utilization
	private readonly static Stopwatch _uptime = new();

	private static Timer? _diagnosticTimer;

	/// <summary>
	/// Starts live diagnostic monitoring. Compatibility no-op.
	/// </summary>
	public static void Start()
	{
	}

	/// <summary>
	/// Stops live diagnostic monitoring. Compatibility no-op.
	/// </summary>
	public static void Stop()
	{
	}

	/// <summary>
	/// Call to record a configuration update (GlobalParameterValues modified).
	/// </summary>
	public static void RecordConfigUpdate()
	{
		// Counting is lock-free; only every 50th call pays for stack inspection.
		long count = Interlocked.Increment(ref _configUpdateCount);
		// Sample caller stack frame every 50th call
		if (count % 50 == 0)
		{
			try
			{
				// Skips two frames, so the recorded caller is whoever called the method that
				// called RecordConfigUpdate.
				var stackFrame = new StackFrame(2, false);
				MethodBase? method = stackFrame?.GetMethod();
				if (method != null)
				{
					// The frequency map counts samples, not calls: each hit stands for about 50
					// updates.
					string caller = method.DeclaringType?.Name + "." + method.Name;
					_lastConfigCaller = caller;
					_callerSiteFrequency.AddOrUpdate(caller, 1, (k, v) => v + 1);
				}
			}
			catch { }
		}
	}

	/// <summary>
	/// Call to record a GlobalParameter SetState call.
	/// </summary>
	public static void RecordConfigSetState()
	{
		Interlocked.Increment(ref _setGlobalParameterCount);
	}

	/// <summary>
	/// Call when a new state subscriber is registered.
	/// </summary>
	public static void RecordStateChangedSubscriber()
	{
		Interlocked.Increment(ref _stateChangedSubscriberCount);
	}

	/// <summary>
	/// Cache miss tracking for different cache layers.
	/// </summary>
	public static void RecordFaderBaseCacheMiss() => Interlocked.Increment(ref _faderBaseCacheMiss);
	public static void RecordOscillatorCacheMiss() => Interlocked.Increment(ref _oscillatorCacheMiss);
	public static void RecordMidiCacheMiss() => Interlocked.Increment(ref _midiCacheMiss);
	public static void RecordVstCacheMiss() => Interlocked.Increment(ref _vstCacheMiss);
	public static void RecordAudioCacheMiss() => Interlocked.Increment(ref _audioCacheMiss);
	public static void RecordProgrammerCacheMiss() => Interlocked.Increment(ref _programmerCacheMiss);

	private static void LogDiagnosticsSnapshot(object? state)
	{

	}
}
