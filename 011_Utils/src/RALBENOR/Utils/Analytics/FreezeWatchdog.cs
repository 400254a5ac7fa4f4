using System.Diagnostics;

namespace RALBENOR.Utils.Analytics;

/// <summary>
/// High-precision watchdog for detecting thread freezes.
/// A background watchdog thread pings the UI thread to check its responsiveness
/// and checks the frame loop heartbeat.
/// </summary>
public sealed class FreezeWatchdog : IDisposable
{
	/// <summary>
	/// Guards only creation and teardown of the singleton; the watchdog's own state is shared
	/// through volatile fields and Interlocked calls instead.
	/// </summary>
	private static readonly object _lock = new object();
	private static FreezeWatchdog? _instance;

	// Configuration
	private int _uiFreezeThresholdMs = 1000;      // UI frozen if no response for this many ms

	public int UiFreezeThresholdMs
	{
		get => _uiFreezeThresholdMs;
		set => _uiFreezeThresholdMs = value;
	}
	private int _frameLoopWarningThresholdMs = 100;  // Warning for frame loop
	public int FrameLoopWarningThresholdMs
	{
		get => _frameLoopWarningThresholdMs;
		set => _frameLoopWarningThresholdMs = value;
	}
	private int _frameLoopFreezeThresholdMs = 500;   // Frame loop frozen if no heartbeat
	public int FrameLoopFreezeThresholdMs
	{
		get => _frameLoopFreezeThresholdMs;
		set => _frameLoopFreezeThresholdMs = value;
	}
	private int _checkIntervalMs = 250;              // How often to check
	public int CheckIntervalMs
	{
		get => _checkIntervalMs;
		set => _checkIntervalMs = value;
	}
	private int _minTimeBetweenReportsMs = 5000;     // Rate limit event reports
	public int MinTimeBetweenReportsMs
	{
		get => _minTimeBetweenReportsMs;
		set => _minTimeBetweenReportsMs = value;
	}

	// State - use Volatile for cross-thread visibility
	private Thread? _thread;
	private volatile bool _isRunning;
	private volatile bool _isUiResponsive = true;
	private volatile bool _isFrameLoopHealthy = true;
	/// <summary>
	/// Created eagerly because Dispose and the loop condition dereference it without a null check.
	/// </summary>
	private CancellationTokenSource? _cts = new();

	// UI pong tracking - use Volatile operations for cross-thread safety
	private Action<Action>? _uiDispatcher;
	/// <summary>
	/// Each ping takes the next sequence number; a ping is outstanding while this is ahead of
	/// _lastCompletedPingSequence.
	/// </summary>
	private long _pingSequence;
	private long _lastCompletedPingSequence;
	private long _lastPongTimestamp;  // When UI last responded (Stopwatch ticks)
	private long _lastFrameHeartbeatTimestamp;  // When frame loop last called (Stopwatch ticks)
	private long _frameCount;

	// Freeze tracking - use Volatile operations for cross-thread safety
	private volatile int _totalFreezeCount;
	private volatile int _uiFreezeCount;
	private volatile int _frameLoopFreezeCount;
	private volatile bool _currentlyFrozen;
	private volatile FreezeType _currentFreezeType;
	private long _freezeStartTimestamp;  // Stopwatch ticks when current freeze started

	// Event throttling (only accessed from watchdog thread, no volatile needed)
	private DateTime _lastReportTime = DateTime.MinValue;

	// Events
	private EventHandler<FreezeDetectedEventArgs>? _freezeDetected;
	private EventHandler<FreezeRecoveredEventArgs>? _freezeRecovered;

	/// <summary>
	/// Event raised when a freeze is detected.
	/// </summary>
	public event EventHandler<FreezeDetectedEventArgs>? FreezeDetected
	{
		// Lock-free add: retry the combine until no other thread has swapped the delegate in
		// between, so concurrent subscribers are never lost.
		add
		{
			EventHandler<FreezeDetectedEventArgs>? original;
			EventHandler<FreezeDetectedEventArgs>? combined;
			do
			{
				original = _freezeDetected;
				combined = (EventHandler<FreezeDetectedEventArgs>?)Delegate.Combine(original, value);
			}
			while (Interlocked.CompareExchange(ref _freezeDetected, combined, original) != original);
		}
		// Same compare-and-swap retry as add, so a removal racing an add keeps both effects.
		remove
		{
			EventHandler<FreezeDetectedEventArgs>? original;
			EventHandler<FreezeDetectedEventArgs>? combined;
			do
			{
				original = _freezeDetected;
				combined = (EventHandler<FreezeDetectedEventArgs>?)Delegate.Remove(original, value);
			}
			while (Interlocked.CompareExchange(ref _freezeDetected, combined, original) != original);
		}
	}

	/// <summary>
	/// Event raised when a freeze recovers.
	/// </summary>
	public event EventHandler<FreezeRecoveredEventArgs>? FreezeRecovered
	{
		add
		{
			EventHandler<FreezeRecoveredEventArgs>? original;
			EventHandler<FreezeRecoveredEventArgs>? combined;
			do
			{
				original = _freezeRecovered;
				combined = (EventHandler<FreezeRecoveredEventArgs>?)Delegate.Combine(original, value);
			}
			while (Interlocked.CompareExchange(ref _freezeRecovered, combined, original) != original);
		}
		remove
		{
			EventHandler<FreezeRecoveredEventArgs>? original;
			EventHandler<FreezeRecoveredEventArgs>? combined;
			do
			{
				original = _freezeRecovered;
				combined = (EventHandler<FreezeRecoveredEventArgs>?)Delegate.Remove(original, value);
			}
			while (Interlocked.CompareExchange(ref _freezeRecovered, combined, original) != original);
		}
	}

	/// <summary>
	/// Gets the singleton instance.
	/// </summary>
	public static FreezeWatchdog? Instance => _instance;

	/// <summary>
	/// Initializes the watchdog singleton with an optional UI dispatcher.
	/// </summary>
	/// <param name="uiDispatcher">Optional UI dispatcher that invokes the provided Action on the UI thread.
	/// If not provided, UI thread responsiveness is not checked until one is set via SetUiDispatcher.</param>
	public static FreezeWatchdog Initialize(Action<Action>? uiDispatcher = null)
	{
		// A second Initialize returns the existing instance and ignores its uiDispatcher argument;
		// use SetUiDispatcher to change it.
		lock (_lock)
		{
			if (_instance == null)
			{
				_instance = new FreezeWatchdog(uiDispatcher);
				_instance.Start();
			}
			return _instance;
		}
	}

	/// <summary>
	/// Shuts down the singleton instance.
	/// </summary>
	public static void Shutdown()
	{
		lock (_lock)
		{
			// After Shutdown, Instance is null and a later Initialize builds and starts a fresh
			// watchdog.
			_instance?.Dispose();
			_instance = null;
		}
	}

	private FreezeWatchdog(Action<Action>? uiDispatcher)
	{
		_uiDispatcher = uiDispatcher;
		// Both timestamps start at construction so the first check measures from creation rather
		// than from zero, which would report a freeze at once.
		_lastFrameHeartbeatTimestamp = Stopwatch.GetTimestamp();
		_lastPongTimestamp = Stopwatch.GetTimestamp();
		// Background so it never keeps the process alive; above normal priority so it still runs
		// when other threads are busy.
		_thread = new Thread(WatchdogLoop)
		{
			Name = "FreezeWatchdog",
			IsBackground = true,
			Priority = ThreadPriority.AboveNormal
		};
	}

	/// <summary>
	/// Records a frame heartbeat. Call this from the main frame loop.
	/// </summary>
	public void FrameHeartbeat()
	{
		// Called on every frame, so it only stores a timestamp and bumps a counter, with no
		// locking.
		Volatile.Write(ref _lastFrameHeartbeatTimestamp, Stopwatch.GetTimestamp());
		Interlocked.Increment(ref _frameCount);
	}

	/// <summary>
	/// Sets or updates the UI dispatcher after initialization.
	/// Call this from the UI thread once the dispatcher is available
	/// to enable proper UI responsiveness testing.
	/// </summary>
	/// <param name="dispatcher">Action that invokes the provided Action on the UI thread</param>
	public void SetUiDispatcher(Action<Action>? dispatcher)
	{
		_uiDispatcher = dispatcher;
	}

	/// <summary>
	/// Whether the UI thread is currently responsive.
	/// </summary>
	public bool IsUiResponsive => _isUiResponsive;

	/// <summary>
	/// Whether the frame loop is currently healthy.
	/// </summary>
	public bool IsFrameLoopHealthy => _isFrameLoopHealthy;

	/// <summary>
	/// Whether a freeze is currently in progress.
	/// </summary>
	public bool IsCurrentlyFrozen => _currentlyFrozen;

	/// <summary>
	/// Total number of freeze events detected.
	/// </summary>
	public int TotalFreezeCount => _totalFreezeCount;

	/// <summary>
	/// Number of UI thread freeze events.
	/// </summary>
	public int UiFreezeCount => _uiFreezeCount;

	/// <summary>
	/// Number of frame loop freeze events.
	/// </summary>
	public int FrameLoopFreezeCount => _frameLoopFreezeCount;

	/// <summary>
	/// Time since last UI pong in milliseconds.
	/// </summary>
	public double TimeSinceLastUiResponseMs
	{
		get
		{
			long lastPong = Volatile.Read(ref _lastPongTimestamp);
			long elapsed = Stopwatch.GetTimestamp() - lastPong;
			// Stopwatch ticks to ms: with a 10,000,000 Hz frequency, 2,500,000 ticks give 250 ms.
			return elapsed * 1000.0 / Stopwatch.Frequency;
		}
	}

	/// <summary>
	/// Time since last frame heartbeat in milliseconds.
	/// </summary>
	public double TimeSinceLastFrameHeartbeatMs
	{
		get
		{
			long lastBeat = Volatile.Read(ref _lastFrameHeartbeatTimestamp);
			long elapsed = Stopwatch.GetTimestamp() - lastBeat;
			return elapsed * 1000.0 / Stopwatch.Frequency;
		}
	}

	/// <summary>
	/// Number of frame heartbeats recorded.
	/// </summary>
	public long FrameCount => Volatile.Read(ref _frameCount);

	private void Start()
	{
		_isRunning = true;
		// _isRunning must be true before the thread starts, or the loop condition fails at once
		// and the thread exits.
		_thread!.Start();
		ClaudeDebugLog.Write($"[FreezeWatchdog] Started with UI threshold={UiFreezeThresholdMs}ms, FrameLoop threshold={FrameLoopFreezeThresholdMs}ms");
	}

	/// <summary>
	/// One pass every CheckIntervalMs: ping the UI, sleep, then judge. With the defaults, a UI that
	/// stops answering shows as frozen after about 1000 to 1250 ms.
	/// </summary>
	private void WatchdogLoop()
	{
		while (_isRunning && !_cts!.Token.IsCancellationRequested)
		{
			try
			{
				// Check UI thread responsiveness by sending a ping
				CheckUiResponsivenessAsync();

				// Wait before next check
				Thread.Sleep(CheckIntervalMs);

				// Analyze current state (for frame loop and combined freeze detection)
				AnalyzeWatchdogState();
			}
			catch (Exception ex)
			{
				// Errors are logged and the loop continues, so one bad pass or a throwing handler
				// does not stop monitoring.
				ClaudeDebugLog.Write($"[FreezeWatchdog] Error in loop: {ex.Message}");
			}
		}
	}

	/// <summary>
	/// Despite the name this does not wait: it only queues the ping, and the reply is judged on a
	/// later pass.
	/// </summary>
	private void CheckUiResponsivenessAsync()
	{
		if (_uiDispatcher == null) return;

		try
		{
			long seq = Interlocked.Increment(ref _pingSequence);

			// Send ping to UI thread; the UI thread records the response when it runs it
			_uiDispatcher(() =>
			{
				// The lambda captures seq by value, so a late reply records the sequence it was
				// sent with.
				Volatile.Write(ref _lastCompletedPingSequence, seq);
				Volatile.Write(ref _lastPongTimestamp, Stopwatch.GetTimestamp());
			});
		}
		catch
		{
			// Dispatcher might not be available - that's okay
		}
	}

	private void AnalyzeWatchdogState()
	{
		var now = Stopwatch.GetTimestamp();
		var nowUtc = DateTime.UtcNow;
		bool wasFrozen = _currentlyFrozen;
		bool uiFrozen = false;
		bool frameLoopFrozen = false;

		// Check UI responsiveness (only if dispatcher available)
		if (_uiDispatcher != null)
		{
			long pingSequence = Volatile.Read(ref _pingSequence);
			long lastCompletedPing = Volatile.Read(ref _lastCompletedPingSequence);
			long lastPong = Volatile.Read(ref _lastPongTimestamp);
			double timeSinceResponse = (now - lastPong) * 1000.0 / Stopwatch.Frequency;

			// Freeze detected when a ping was scheduled but no response received for threshold time
			uiFrozen = pingSequence > lastCompletedPing && timeSinceResponse > UiFreezeThresholdMs;

			if (uiFrozen && _isUiResponsive)
			{
				_isUiResponsive = false;
				ClaudeDebugLog.Write($"[FreezeWatchdog] UI thread freeze detected! No response for {timeSinceResponse:F0}ms");
			}
			// Only reset responsive when pending pings are completed and no freeze detected
			else if (!uiFrozen && !_isUiResponsive)
			{
				_isUiResponsive = true;
				ClaudeDebugLog.Write("[FreezeWatchdog] UI thread recovered");
			}
		}

		// Check frame loop health
		long lastBeat = Volatile.Read(ref _lastFrameHeartbeatTimestamp);
		double timeSinceBeat = (now - lastBeat) * 1000.0 / Stopwatch.Frequency;
		// The frame loop is judged only by heartbeat age; before FrameHeartbeat is first called
		// this measures from construction, so it reads frozen after 500 ms by default.
		frameLoopFrozen = timeSinceBeat > FrameLoopFreezeThresholdMs;

		if (frameLoopFrozen && _isFrameLoopHealthy)
		{
			_isFrameLoopHealthy = false;
			ClaudeDebugLog.Write($"[FreezeWatchdog] Frame loop freeze detected! No heartbeat for {timeSinceBeat:F0}ms");
		}
		else if (!frameLoopFrozen && !_isFrameLoopHealthy)
		{
			_isFrameLoopHealthy = true;
			ClaudeDebugLog.Write("[FreezeWatchdog] Frame loop recovered");
		}

		// Determine freeze state
		bool shouldBeFrozen = uiFrozen || frameLoopFrozen;

		// Check for new freeze
		if (shouldBeFrozen && !wasFrozen)
		{
			_currentlyFrozen = true;
			_freezeStartTimestamp = now;
			// Combined is never chosen here, since this runs only when one of the two flags is
			// set; UI wins when both are.
			_currentFreezeType = uiFrozen ? RALBENOR.Utils.Analytics.FreezeType.UiThread : 
								 frameLoopFrozen ? RALBENOR.Utils.Analytics.FreezeType.FrameLoop : 
								 RALBENOR.Utils.Analytics.FreezeType.Combined;
			// A freeze is counted once when it starts and stays counted while it lasts; a freeze
			// of both kinds raises both per-kind counts, so they can add up to more than the
			// total.
			Interlocked.Increment(ref _totalFreezeCount);
			if (uiFrozen) Interlocked.Increment(ref _uiFreezeCount);
			if (frameLoopFrozen) Interlocked.Increment(ref _frameLoopFreezeCount);

			// Rate limit event reports
			if ((nowUtc - _lastReportTime).TotalMilliseconds >= MinTimeBetweenReportsMs)
			{
				_lastReportTime = nowUtc;
				RaiseFreezeDetected(uiFrozen, frameLoopFrozen, timeSinceBeat);
			}
		}
		// Check for freeze recovery
		else if (!shouldBeFrozen && wasFrozen)
		{
			_currentlyFrozen = false;
			// Duration runs from the first pass that saw the freeze, not from the last reply, so
			// it is short by up to the threshold plus one check interval.
			double duration = (now - _freezeStartTimestamp) * 1000.0 / Stopwatch.Frequency;
			// Recovery is raised for every freeze, even one whose detection event was throttled.
			_freezeRecovered?.Invoke(this, new FreezeRecoveredEventArgs
			{
				FreezeType = _currentFreezeType,
				DurationMs = duration,
				Timestamp = nowUtc
			});
			ClaudeDebugLog.Write($"[FreezeWatchdog] Freeze ended. Duration: {duration:F0}ms");
		}
	}

	private void RaiseFreezeDetected(bool uiFrozen, bool frameLoopFrozen, double timeSinceBeat)
	{
		var freezeType = uiFrozen ? FreezeType.UiThread :
						 frameLoopFrozen ? FreezeType.FrameLoop : FreezeType.Combined;

		var args = new FreezeDetectedEventArgs
		{
			FreezeType = freezeType,
			Timestamp = DateTime.UtcNow,
			UiThreadFrozen = uiFrozen,
			FrameLoopFrozen = frameLoopFrozen,
			TimeSinceUiResponseMs = TimeSinceLastUiResponseMs,
			TimeSinceFrameHeartbeatMs = timeSinceBeat,
			Breadcrumbs = Breadcrumbs.GetRecent(10000.0),
			ThreadStates = ThreadStateRegistry.GetDetailedStates()
		};

		// Handlers run on the watchdog thread and block further checks until they return.
		_freezeDetected?.Invoke(this, args);
	}

	/// <summary>
	/// Disposes the watchdog, stopping background monitoring and freeing resources.
	/// </summary>
	public void Dispose()
	{
		lock (_lock)
		{
			if (!_isRunning) return;
			_isRunning = false;
			if (_instance == this) _instance = null;
		}
		// Cancel plus clearing _isRunning ends the loop after its current sleep, at most one
		// CheckIntervalMs later.
		_cts!.Cancel();

		if (_thread!.IsAlive)
		{
			// Waits at most one second; if the thread is still running, disposal goes on without
			// it.
			_thread.Join(1000);
		}

		_cts!.Dispose();
		ClaudeDebugLog.Write("[FreezeWatchdog] Stopped");
	}
}

/// <summary>
/// Event args for freeze detection.
/// </summary>
public sealed class FreezeDetectedEventArgs : EventArgs
{
	public FreezeType FreezeType { get; set; }
	public DateTime Timestamp { get; set; }
	public bool UiThreadFrozen { get; set; }
	public bool FrameLoopFrozen { get; set; }
	public double TimeSinceUiResponseMs { get; set; }
	public double TimeSinceFrameHeartbeatMs { get; set; }
	public List<BreadcrumbEntry> Breadcrumbs { get; set; } = new();
	public List<ThreadStateSnapshot> ThreadStates { get; set; } = new();
}

/// <summary>
/// Event args for freeze recovery.
/// </summary>
public sealed class FreezeRecoveredEventArgs : EventArgs
{
	public FreezeType FreezeType { get; set; }
	public double DurationMs { get; set; }
	public DateTime Timestamp { get; set; }
}
