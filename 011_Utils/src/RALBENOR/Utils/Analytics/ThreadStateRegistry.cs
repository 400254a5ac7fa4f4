using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RALBENOR.Utils.Analytics;

/// <summary>
/// Lightweight thread-state tracking for forensic freeze diagnostics.
/// Each thread maintains a thread-local state; registering threads also enables
/// aggregate queries for all thread states.
/// 
/// <para><b>Usage pattern:</b></para>
/// <code>
/// // On UI thread at initialization:
/// ThreadStateRegistry.RegisterThread("UIThread");
/// 
/// // Before a potentially slow operation:
/// ThreadStateRegistry.SetState("DispatcherWork");
/// // ... do work ...
/// ThreadStateRegistry.ClearState();
/// </code>
/// </summary>
public static class ThreadStateRegistry
{
	private static readonly ConcurrentDictionary<string, ThreadStateEntry> _registeredThreads = new();
	private static readonly ConcurrentDictionary<int, string> _threadIdToName = new();

	/// <summary>
	/// Per-thread copies; each thread sees only its own operation and location.
	/// </summary>
	[ThreadStatic] private static string? _currentOperation;
	[ThreadStatic] private static string? _currentLocation;
	[ThreadStatic] private static long _stateChangedTimestamp;

	private static bool _isEnabled = true;

	/// <summary>
	/// Registers the current thread under a friendly name.
	/// Must be called once per thread (e.g., on UI thread startup).
	/// </summary>
	public static void RegisterThread(string threadName)
	{
		if (!_isEnabled) return;

		int threadId = Environment.CurrentManagedThreadId;
		// Re-registering a name replaces its entry; a thread registered under two names maps only
		// to the last one.
		_threadIdToName[threadId] = threadName;
		_registeredThreads[threadName] = new ThreadStateEntry
		{
			threadName = threadName,
			threadId = threadId,
			currentOperation = "Initialized",
			stateStartTicks = Stopwatch.GetTimestamp()
		};
	}

	/// <summary>
	/// Unregisters a thread (e.g., when background task completes).
	/// </summary>
	public static void UnregisterThread(string threadName)
	{
		_registeredThreads.TryRemove(threadName, out _);
		// Removes the mapping for the calling thread, not the named thread, so call this from the
		// thread being unregistered.
		int threadId = Environment.CurrentManagedThreadId;
		_threadIdToName.TryRemove(threadId, out _);
	}

	/// <summary>
	/// Marks the current thread as doing a specific operation.
	/// Call before entering potentially slow code paths.
	/// </summary>
	/// <param name="operation">Human-readable operation name (e.g., "ControlImageCache", "FileIO", "GraphicsUpload")</param>
	public static void SetState(string operation, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
	{
		if (!_isEnabled) return;

		long now = Stopwatch.GetTimestamp();
		_currentOperation = operation;
		// Only the file name and line are kept, e.g. "Foo.cs:42".
		_currentLocation = $"{Path.GetFileName(file)}:{line}";
		_stateChangedTimestamp = now;

		// Update global state entry
		int threadId = Environment.CurrentManagedThreadId;
		// Unregistered threads update only their thread-local state and never appear in snapshots.
		if (_threadIdToName.TryGetValue(threadId, out string? threadName) && _registeredThreads.TryGetValue(threadName, out ThreadStateEntry? entry))
		{
			entry.currentOperation = operation;
			entry.location = _currentLocation;
			entry.stateStartTicks = now;
		}
	}

	/// <summary>
	/// Clears the current thread's state (returns to idle/unknown).
	/// </summary>
	public static void ClearState()
	{
		_currentOperation = null;
		_currentLocation = null;
		// Unlike SetState, this runs even when tracking is disabled.
		_stateChangedTimestamp = 0;

		// Update global state entry
		int threadId = Environment.CurrentManagedThreadId;
		if (_threadIdToName.TryGetValue(threadId, out string? threadName) && _registeredThreads.TryGetValue(threadName, out ThreadStateEntry? entry))
		{
			// Registered threads show "Idle" with a fresh start time, so the reported age measures
			// how long the thread has been idle.
			entry.currentOperation = "Idle";
			entry.location = null;
			entry.stateStartTicks = Stopwatch.GetTimestamp();
		}
	}

	/// <summary>
	/// RAII scope guard: sets state on entry, clears on exit.
	/// Use in using blocks for automatic cleanup.
	/// </summary>
	public static ThreadStateScope Scoped(string operation, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
	{
		SetState(operation, file, line);
		// Returns a default scope, so its disposal is the only way any clearing can happen.
		return default;
	}

	/// <summary>
	/// Gets the current state of all registered threads as a dictionary.
	/// </summary>
	public static Dictionary<string, string> GetAllThreadStates()
	{
		Dictionary<string, string> result = new();
		long now = Stopwatch.GetTimestamp();

		foreach (KeyValuePair<string, ThreadStateEntry> kvp in _registeredThreads)
		{
			ThreadStateEntry entry = kvp.Value;

			// Age is how long the current state has lasted, e.g. a state set 3 s ago reads "(for
			// 3000ms)".
			double ageMs = (now - entry.stateStartTicks) * 1000.0 / Stopwatch.Frequency;
			string stateInfo = entry.currentOperation ?? "Unknown";
			if (!string.IsNullOrEmpty(entry.location))
			{
				stateInfo += $" at {entry.location}";
			}

			stateInfo += $" (for {ageMs:F0}ms)";

			result[kvp.Key] = stateInfo;
		}

		return result;
	}

	/// <summary>
	/// Gets detailed snapshots of all thread states.
	/// </summary>
	public static List<ThreadStateSnapshot> GetDetailedStates()
	{
		List<ThreadStateSnapshot> snapshots = new();
		long now = Stopwatch.GetTimestamp();

		foreach (KeyValuePair<string, ThreadStateEntry> kvp in _registeredThreads)
		{
			ThreadStateEntry entry = kvp.Value;
			double ageMs = (now - entry.stateStartTicks) * 1000.0 / Stopwatch.Frequency;

			snapshots.Add(new ThreadStateSnapshot
			{
				ThreadName = entry.threadName,
				ThreadId = entry.threadId,
				CurrentOperation = entry.currentOperation ?? "Unknown",
				Location = entry.location,
				StateAgeMs = ageMs
			});
		}

		return snapshots;
	}

	/// <summary>
	/// Gets the state for the current thread only.
	/// </summary>
	public static string? GetCurrentOperation() => _currentOperation;

	/// <summary>
	/// Gets the current source location.
	/// </summary>
	public static string? GetCurrentLocation() => _currentLocation;

	/// <summary>
	/// Enables or disables thread state tracking globally.
	/// </summary>
	public static bool IsEnabled
	{
		get => _isEnabled;
		set => _isEnabled = value;
	}

	/// <summary>
	/// Clears all tracked thread state.
	/// </summary>
	public static void Clear()
	{
		// The two maps are cleared separately, so a concurrent RegisterThread can leave one map
		// holding an entry the other lacks.
		_registeredThreads.Clear();
		_threadIdToName.Clear();
	}
}
