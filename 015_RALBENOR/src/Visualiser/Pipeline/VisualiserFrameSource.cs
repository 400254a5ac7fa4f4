using System;
using System.Threading;
using RALBENOR.Output.Network;
using RALBENOR.Rendering.Stage;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.ObveZa;

namespace RALBENOR.Visualiser.Pipeline;

/// <summary>
/// How the visualiser receives and draws sent output, as a <see cref="IStageFrameSource"/>. The latest frame from the
/// <see cref="OutputFrameMirror"/> is decoded into moving-head states, and each successful render is published
/// through a three-slot handoff of <see cref="VisualiserDrawn"/> snapshots.
/// </summary>
/// <remarks>
/// Unpaced, only the fixtures a decode reports as changed are rebuilt.
/// When paced by the display refresh (<see cref="PaceByRefresh"/>), states are interpolated between the two
/// latest sent frames on the UI's clock.
/// </remarks>
public sealed partial class VisualiserFrameSource : IStageFrameSource
{
	/// <summary>
	/// Mask of the slot index in <see cref="_exchange"/>.
	/// </summary>
	private const int SlotMask = 3;
	/// <summary>
	/// Bit in <see cref="_exchange"/> set when a fresh slot waits for the consumer.
	/// </summary>
	private const int FreshBit = 4;

	/// <summary>Floor on a measured send interval: 5 ms = 200 Hz</summary>
	private const long MinSendInterval = 50_000;       // 5ms - 200Hz
	/// <summary>Ceiling on a measured send interval: 100ms = 10Hz</summary>
	private const long MaxSendInterval = 1_000_000;   // 100 ms = 10 Hz

	private readonly OutputFrameMirror _mirror;
	private readonly Action _uiNotify;
	/// <summary>
	/// The handler subscribed to the mirror's publish event.
	/// </summary>
	private readonly Action _onPublished;
	/// <summary>The latest inputs handed in by <see cref="Publish"/>.</summary>
	private VisualiserInputs? _inputs;
	/// <summary>Set by <see cref="Bind"/></summary>
	private Action? _wake;
	/// <summary>True while subscribed to <see cref="_mirror"/></summary>
	private bool _subscribed;
	/// <summary>When set, redraw and notify the UI on every published frame.</summary>
	private volatile bool _notifyEveryFrame;
	/// <summary>Forces the next build to redraw.</summary>
	private volatile bool _forceRedraw;
	/// <summary>At least one fixture was still animating after the last decode.</summary>
	private volatile bool _animating;
	/// <summary>The decoded state came from an empty placeholder rather than a sent frame.</summary>
	private volatile bool _heldIsPlaceholder;
	/// <summary>The last built frame was not presented, so the render loop still owns it.</summary>
	private volatile bool _refused;
	/// <summary>Ticks of the last sent frame seen by the publish handler.</summary>
	private long _lastSentTicks;
	/// <summary>When pacing, the UI's <see cref="TimeProvider"/> sampled once per composited frame</summary>
	private volatile TimeProvider? _clock;
	/// <summary>Set by <see cref="PaceByRefresh"/> so the next build resets the timeline.</summary>
	private volatile bool _resetTimeline;
	/// <summary>The presented state is still moving toward the latest sent frame.</summary>
	private volatile bool _stillMoving;
	/// <summary>A sent frame arrived while pacing, to be drawn at the next refresh.</summary>
	private volatile bool _refreshPending;
	/// <summary>Estimated send interval in ticks, until measured.</summary>
	private long _sendInterval = 250_000;
	/// <summary>Sent states by fixture - the timeline's right end.</summary>
	private MovingHeadState[] _rightStates = [];
	/// <summary>Sent states by fixture - the timeline's left end.</summary>
	private MovingHeadState[] _leftStates = [];
	/// <summary>The state presented, to check whether it changed.</summary>
	private MovingHeadState[] _presented = [];
	/// <summary>Ticks of the timeline's left end.</summary>
	private long _leftTicks;
	/// <summary>Ticks of the timeline's right end.</summary>
	private long _rightTicks;
	/// <summary>Ticks of the latest sent frame decoded while pacing.</summary>
	private long _latestTicks;
	/// <summary>The timeline must be reset from the mapper's current states.</summary>
	private bool _timelineStale = true;
	/// <summary>Inputs the current mapper and fixture array were built for.</summary>
	private VisualiserInputs? _builtInputs;
	/// <summary>The decoder: which fixtures animate and where each one's current output is.</summary>
	private VisualiserFrameMapper? _mapper;
	/// <summary>True once at least one frame has been decoded into the current mapper's states.</summary>
	private bool _hasDecoded;
	/// <summary>Every stage fixture - rigs, then their ghosts.</summary>
	private StageFixture[] _fixtures = [];
	/// <summary>Merge frame of the latest decoded sent frame.</summary>
	private int _mergeFrame;
	/// <summary>A frame was built and awaits <see cref="FrameDone"/>.</summary>
	private bool _framePending;
	/// <summary>Width of the frame awaiting <see cref="FrameDone"/>.</summary>
	private int _pendingWidth;
	/// <summary>Height of the frame awaiting <see cref="FrameDone"/>.</summary>
	private int _pendingHeight;
	/// <summary>Width of the last presented frame.</summary>
	private int _presentedWidth;
	/// <summary>Height of the last presented frame.</summary>
	private int _presentedHeight;
	/// <summary>Version stamped on the last published frame.</summary>
	private long _version;
	/// <summary>Inputs version the UI was last notified for.</summary>
	private long _notifiedInputsVersion = -1;
	/// <summary>
	/// Slot published last, as index bits plus <see cref="FreshBit"/>.
	/// </summary>
	private int _exchange = 1;
	/// <summary>
	/// The slot the producer fills next. Moves only after the frame is presented.
	/// </summary>
	private int _writeSlot;
	/// <summary>
	/// The slot the consumer reads.
	/// </summary>
	private int _readSlot = 2;

	// The three snapshots the handoff carries between this producer and the UI thread.
	private readonly VisualiserDrawn[] _drawn = [new VisualiserDrawn(), new VisualiserDrawn(), new VisualiserDrawn()];

	/// <summary>Creates a source reading from <paramref name="mirror"/>.</summary>
	/// <param name="mirror">The mirror of sent output frames</param>
	/// <param name="uiNotify">Called when a frame built from new inputs is published</param>
	/// <exception cref="ArgumentNullException"></exception>
	public VisualiserFrameSource(OutputFrameMirror mirror, Action uiNotify)
	{
		ArgumentNullException.ThrowIfNull(mirror);
		_mirror = mirror;
		ArgumentNullException.ThrowIfNull(uiNotify);
		_uiNotify = uiNotify;
		_onPublished = this.OnPublished;
	}

	/// <summary>
	/// When set, every published frame is redrawn and notified to the UI.
	/// </summary>
	public bool NotifyUiForEveryFrame
	{
		get => _notifyEveryFrame;
		set => _notifyEveryFrame = value;
	}

	/// <summary>
	/// True when the last built frame was not presented.
	/// </summary>
	public bool HasRefusedFrame => _refused;

	/// <summary>
	/// Drive frames by the display refresh on the given clock.
	/// </summary>
	/// <param name="clock">The UI's clock</param>
	public void PaceByRefresh(TimeProvider clock)
	{
		_resetTimeline = true;
		_forceRedraw = true;
		_clock = clock;
	}

	/// <summary> When true, the next refresh has something to draw</summary>
	public bool WantsRefresh => _stillMoving || _refreshPending;

	/// <summary>
	/// Hands in new inputs and wakes the bound hook.
	/// </summary>
	/// <exception cref="ArgumentNullException"></exception>
	public void Publish(VisualiserInputs inputs)
	{
		ArgumentNullException.ThrowIfNull(inputs);
		Volatile.Write(ref _inputs, inputs);
		Volatile.Read(in _wake)?.Invoke();
	}

	/// <summary>The consumer's acquire: the latest published snapshot, or <see langword="null"/> before the first one.</summary>
	/// <remarks>
	/// The exchange is a single <c>int</c>: the low two bits are the slot index (<c>0..2</c>) and
	/// <see cref="FreshBit"/> marks a slot not yet taken by the consumer.
	/// </remarks>
	internal VisualiserDrawn? AcquireLatest()
	{
		// Only swap when a fresh slot waits; otherwise keep reading the slot already held, so the
		// producer never gets back the slot being read.
		if ((Volatile.Read(in _exchange) & FreshBit) != 0) _readSlot = Interlocked.Exchange(ref _exchange, _readSlot) & SlotMask;
		var drawn = _drawn[_readSlot];
		// Version 0 means this slot was never published, which holds for every slot until the
		// first FrameDone(true).
		if (drawn.Version == 0) return null;
		return drawn;
	}

	/// <summary>Bind the UI's redraw hook and subscribe. UI thread. Idempotent - rebinding only swaps the hook.</summary>
	public void Bind(Action wake)
	{
		ArgumentNullException.ThrowIfNull(wake);
		_forceRedraw = true;
		Volatile.Write(ref _wake, wake);
		if (!_subscribed)
		{
			_mirror.Published += _onPublished;
			_subscribed = true;
		}
	}

	/// <summary>Unsubscribe. Idempotent - clears the hook.</summary>
	public void Unbind()
	{
		if (_subscribed)
		{
			_mirror.Published -= _onPublished;
			_subscribed = false;
		}
		Volatile.Write(ref _wake, null);
	}

	/// <summary>
	/// Builds the next frame into the producer's slot when anything needs drawing.
	/// </summary>
	public bool TryBuildFrame(int width, int height, out StageScene scene, out ICamera camera)
	{
		scene = null!;
		camera = null!;

		var inputs = Volatile.Read(in _inputs);
		if (inputs is null) return false;

		var inputsChanged = SyncInputs(inputs, out var sizeChanged);
		var mapper = _mapper!;

		// A refused frame or a size change must be redrawn even when nothing new was decoded,
		// because the last build was never shown at this size.
		var redraw = inputsChanged || _refused || _forceRedraw || width != _presentedWidth || height != _presentedHeight;

		var clock = _clock;
		var paced = clock is not null;
		// Cleared before decoding, so a frame published during this build sets it again and is
		// drawn at the next refresh.
		_refreshPending = false;
		if (_resetTimeline) 
		{
			_resetTimeline = false;
			_timelineStale = true;
		}

		// Timeline buffers follow the mapper's state count; a resize leaves their contents
		// meaningless, so the timeline is rebuilt from the mapper.
		if (paced && _presented.Length != mapper.States.Length)
		{
			_rightStates = new MovingHeadState[mapper.States.Length];
			_leftStates = new MovingHeadState[mapper.States.Length];
			_presented = new MovingHeadState[mapper.States.Length];
			_timelineStale = true;
		}
		
		var decoded = default(ReadOnlySpan<int>);
		var decodedFresh = false;
		var decodedSnapshot = default(MirroredFrame);

		if (_mirror.TryAcquireLatest(ref decodedSnapshot))
		{
			// Shift the timeline one step before decoding: the old right end becomes the left, and
			// the mapper's states (still the previous frame) become the left states.
			if (paced && !_timelineStale)
			{
				(_leftStates, _rightStates) = (_rightStates, _leftStates);
				mapper.States.CopyTo(_leftStates);
				_leftTicks = _rightTicks;
				_rightTicks = _latestTicks;
			}

			decoded = mapper.Map(decodedSnapshot.Bytes, decodedSnapshot.SentAtUtc);
			// Must follow Map, since the right end is read from the mapper's states, which Map has
			// just overwritten.
			if (paced) AdvanceTimeline(decodedSnapshot.SentAtUtc.UtcTicks);
			_mergeFrame = decodedSnapshot.MergeFrame;
			decodedFresh = true;
			_heldIsPlaceholder = false;
			redraw |= _notifyEveryFrame;
		}
		else if (!_hasDecoded || sizeChanged) 
		{
			// No fresh frame: decode the held one, or an empty placeholder when nothing is held.
			if (_mirror.TryReadHeld(ref decodedSnapshot))
			{
				decoded = mapper.Map(decodedSnapshot.Bytes, decodedSnapshot.SentAtUtc);
				_heldIsPlaceholder = false;
			}
			else
			{
				decoded = mapper.Map(ReadOnlySpan<byte>.Empty, default);
				_heldIsPlaceholder = true;
			}
			decodedFresh = true;
			_timelineStale = true;
		}

		_hasDecoded |= decodedFresh;

		if (decodedFresh) _animating = AnyAnimating(mapper, inputs.Selected.Length);
		
		if (paced)
		{
			// A stale timeline collapses both ends onto the current states, so sampling shows them
			// unchanged, and every fixture is rebuilt once.
			if (_timelineStale)
			{
				_timelineStale = false;
				mapper.States.CopyTo(_leftStates);
				mapper.States.CopyTo(_rightStates);
				_rightTicks = _leftTicks = _latestTicks;
				inputsChanged = true;
			}
			redraw |= Animate(inputs, mapper, inputsChanged, clock!);
			// Nothing moved and nothing forced a redraw, so the producer slot is left as it was.
			if (!redraw) return false;
		}
		else
		{
			// Unpaced, any fixture the decode reports as changed forces a redraw.
			redraw |= !decoded.IsEmpty;
			if (!redraw) return false;
			ApplyDecoded(inputs, mapper, inputsChanged, decoded);
		}
		_forceRedraw = false;

		var drawn = _drawn[_writeSlot];

		drawn.Update(inputs, mapper.Cells.Length);
		Array.Copy(_fixtures, drawn.Fixtures, _fixtures.Length);
		var states = mapper.States;
		// The slot's state array is sized to Selected, which may be shorter than the mapper's
		// states.
		states.Slice(0, Math.Min(states.Length, drawn.States.Length)).CopyTo(drawn.States);
		mapper.Cells.CopyTo(drawn.Cells);

		_framePending = true;
		_pendingWidth = width;
		_pendingHeight = height;
		scene = drawn.Scene;
		camera = drawn.Camera;
		return true;
	}

	/// <summary>Publishes the built frame once it was presented; otherwise keeps it for a retry.</summary>
	public void FrameDone(bool presented)
	{
		if (!_framePending) return;
		_framePending = false;

		if (!presented)
		{
			// The write slot is not handed over, so the next build overwrites the same snapshot
			// and the consumer never sees it half-filled.
			_refused = true; // Still own the producer slot, so retry next frame.
			return;
		}

		_refused = false; 
		_presentedWidth = _pendingWidth;
		_presentedHeight = _pendingHeight;

		var drawn = _drawn[_writeSlot];
		drawn.MergeFrame = _mergeFrame;
		// Stamp before the exchange so the consumer never gets a published slot that still reads
		// as version 0.
		drawn.Version = ++_version;
		// Handing over the filled slot returns the one previously published; that one was never
		// taken by the consumer, or it has been released by it.
		_writeSlot = Interlocked.Exchange(ref _exchange, _writeSlot | FreshBit) & SlotMask;
		// Notify once per inputs rebuild, unless every frame is asked for.
		if (drawn.InputsVersion != _notifiedInputsVersion || _notifyEveryFrame)
		{
			_notifiedInputsVersion = drawn.InputsVersion;
			_uiNotify();
		}
	}

	/// <summary>
	/// Takes over new inputs: swaps the mapper when it changed and sizes the fixture array.
	/// </summary>
	/// <param name="inputs">The latest inputs</param>
	/// <param name="sizeChanged">Whether the mapper's beam set changed</param>
	/// <returns>True when the inputs are new</returns>
	private bool SyncInputs(VisualiserInputs inputs, out bool sizeChanged)
	{
		sizeChanged = false;
		// Same instance means the mapper and fixture array are already built for these inputs.
		if (ReferenceEquals(inputs, _builtInputs)) return false; // The most common case, same bindings for entire run.

		if (!ReferenceEquals(inputs.Mapper, _mapper))
		{
			var old = _mapper;

			if (old != null)
			{
				// The old mapper's timing is carried over, so a swap does not restart an animation
				// in progress.
				inputs.Mapper.CarryTimeFrom(old); // carry smooth animation between the two mappers.
			}
			
			_mapper = inputs.Mapper;
			_hasDecoded = false;
			_timelineStale = true; 
		}

		// Beams are re-rigged on every inputs change, even with the same mapper.
		sizeChanged = _mapper!.RigBeams(inputs.RiggedBeams);
		_builtInputs = inputs;

		if (_fixtures.Length != inputs.Rigs.Length) _fixtures = new StageFixture[inputs.Rigs.Length];

		return true;
	}

	/// <summary>Unpaced mode: rebuild the fixtures the decode reported as changed, or all of them.</summary>
	/// <param name="inputs">Inputs as provided</param>
	/// <param name="mapper">Decoder - as provided</param>
	/// <param name="rebuildAll">When the inputs were updated, every fixture is rebuilt.</param>
	/// <param name="decoded">Indexes of the fixtures the decode changed</param>
	private void ApplyDecoded(VisualiserInputs inputs, VisualiserFrameMapper mapper, bool rebuildAll, ReadOnlySpan<int> decoded)
	{
		var states = mapper.States;
		var n = Math.Min(inputs.Selected.Length, states.Length);
		if (rebuildAll)
		{
			for (var i = 0; i < n; i++) _fixtures[i] = BuildFixture(inputs, mapper, i, states[i]);
		}
		else
		{
			foreach (var i in decoded)
			{
				if (i < n) _fixtures[i] = BuildFixture(inputs, mapper, i, states[i]);
			}
		}
		n = inputs.Selected.Length;
		var offset = 0;

		// Ghosts last, each showing the state of the rig it shadows.
		while (offset < inputs.GhostOf.Length && n + offset < _fixtures.Length)
		{
			var source = inputs.GhostOf[offset];
			// An out-of-range source index shows the default state instead of throwing.
			var state = (uint)source >= (uint)states.Length ? default : states[source];
			var rig = inputs.Rigs[n + offset];
			_fixtures[n + offset] = new StageFixture(rig, state, rig.Pose(state), false, true, default, default, false);
			offset++;
		}
	}

	/// <summary>Moves the timeline's ends to a newly sent frame.</summary>
	/// <param name="sentTicks">Ticks of the sent frame</param>
	/// <remarks>
	/// An end that falls behind or lags by more than one and a half send intervals is clamped to one interval back.
	/// </remarks>
	private void AdvanceTimeline(long sentTicks)
	{
		_latestTicks = sentTicks;
		var interval = Volatile.Read(in _sendInterval);
		// Example with a 25 ms interval: a frame 50 ms after the right end exceeds 37.5 ms, so the
		// right end moves to 25 ms before the new frame.
		if (_latestTicks <= _rightTicks || _latestTicks - _rightTicks > interval + interval / 2) 
			_rightTicks = _latestTicks - interval;
		if (_rightTicks <= _leftTicks || _rightTicks - _leftTicks > interval + interval / 2)
			_leftTicks = _rightTicks - interval;
	}

	/// <summary>
	/// Paced mode: sample every fixture's state on the UI clock and rebuild those that changed.
	/// </summary>
	private bool Animate(VisualiserInputs inputs, VisualiserFrameMapper mapper, bool rebuildAll, TimeProvider clock)
	{
		// Sample a little over one send interval behind the UI clock.
		var interval = Volatile.Read(in _sendInterval);
		// Example at 25 ms: target is 31.25 ms behind now, so a sample usually lies between two
		// already-sent frames.
		var target = clock.GetUtcNow().UtcTicks - (interval + interval / 4);
		var states = mapper.States;
		var count = Math.Min(inputs.Selected.Length, states.Length);
		var changed = false;
		for (var i = 0; i < count; i++)
		{
			var state = this.f(mapper, i, target);
			if (rebuildAll || !state.Equals(_presented[i]))
			{
				_presented[i] = state;
				_fixtures[i] = BuildFixture(inputs, mapper, i, state);
				changed = true;
			}
		}
		var rigCount = inputs.Selected.Length;
		var offset = 0;
		// Ghosts follow the presented state of the rig they shadow.
		while (offset < inputs.GhostOf.Length && rigCount + offset < _fixtures.Length)
		{
			var source = inputs.GhostOf[offset];
			// Ghosts read the presented state, so they move in step with the interpolated rig
			// instead of jumping to the sent frame.
			var ghostState = (uint)source >= (uint)count ? default : _presented[source];
			var rig = inputs.Rigs[rigCount + offset];
			_fixtures[rigCount + offset] = new StageFixture(rig, ghostState, rig.Pose(ghostState), false, true, default, default, false);
			offset++;
		}
		// True while the newest sent frame is still ahead of the sample point, so refreshes keep
		// coming until it is reached.
		_stillMoving = target < _latestTicks;
		return changed;
	}

	private static StageFixture BuildFixture(VisualiserInputs inputs, VisualiserFrameMapper mapper, int index, MovingHeadState state)
	{
		var rig = inputs.Rigs[index];
		var (cellStart, cellCount) = mapper.CellsOf(index);
		// InStepSet may be shorter than the rigs; missing entries count as false.
		return new StageFixture(rig, state, rig.Pose(state), inputs.Selected[index], false, cellStart, cellCount, index < inputs.InStepSet.Length && inputs.InStepSet[index]);
	}

	// Whether any selected fixture is still animating after a decode.
	private static bool AnyAnimating(VisualiserFrameMapper mapper, int count)
	{
		var n = Math.Min(count, mapper.States.Length);
		for (var i = 0; i < n; i++)
			if (mapper.IsAnimating(i)) return true;
	 	return false;
	}

	/// <summary>
	/// Handles a frame published by the mirror: updates the measured send interval and wakes the UI
	/// (or marks a pending refresh when paced).
	/// </summary>
	private void OnPublished()
	{
		var sentTicks = _mirror.LatestSentAtUtc.UtcTicks;
		var advanced = sentTicks != _lastSentTicks;
		// Intervals outside 5-100 ms (a first frame, a pause, a repeat) are left out of the
		// average.
		var delta = sentTicks - _lastSentTicks;
		_lastSentTicks = sentTicks;
		if (delta >= MinSendInterval && delta <= MaxSendInterval)
		{
			var interval = _sendInterval;
			// Moves 1/16 of the way toward each measured interval, e.g. 25 ms to 40 ms gives
			// 25.9375 ms.
			Volatile.Write(ref _sendInterval, interval + (delta - interval) / 16L);
		}
		// A frame with the same sent time still wakes the UI while fixtures animate only if time
		// advanced.
		if (_mirror.LatestChanged || _notifyEveryFrame || _heldIsPlaceholder || advanced && _animating)
		{
			if (_clock != null)
			{
				// Paced, the display refresh draws it; waking here would draw outside the refresh
				// cadence.
				_refreshPending = true;
				return;
			}
			Volatile.Read(in _wake)?.Invoke();
		}
	}
}
