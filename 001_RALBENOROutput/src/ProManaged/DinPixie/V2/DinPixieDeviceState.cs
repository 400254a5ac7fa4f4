/*
 * Keeps a locked copy of a device's state, built from three kinds of payload: a fetched snapshot,
 * a sequenced delta and a heartbeat. Each payload starts with a little-endian StateSeq, and its
 * TLV entries are mapped by id through the OutputStride table to a field and an item index.
 * Snapshots and deltas commit only if every entry meets its minimum size. A delta must also carry
 * exactly the next StateSeq after a snapshot, or the caller gets NeedsRefresh. Heartbeats that
 * parse always update their header counters and volatile values, and report NeedsRefresh whenever
 * their StateSeq differs from the committed one. Every read and write goes through _gate.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>Device state built from fetched snapshots and pushed updates.</summary>
public sealed partial class DinPixieDeviceState
{
    /// <summary>
    /// These counts size the per-output and per-input arrays and fill the Count column of the id
    /// table, so each id range covers exactly these items.
    /// </summary>
    private const int Outputs = 2;
    private const int DmxInputs = 2;
    /// <summary>
    /// Reason value that TestOutputs treats as an output forced by the Test source.
    /// </summary>
    private const int ReasonTest = 4;

    /// <summary>
    /// Guards every field below; each getter takes it, so a read never overlaps an apply and
    /// OpRecord returns both op values from one moment.
    /// </summary>
    private readonly object _gate = new();
    private readonly Action<Exception>? _exceptionHandler;

    /// <summary>
    /// False until ApplyFetch commits; while false, deltas are refused and IsInSync stays false.
    /// </summary>
    private bool _hasSnapshot;
    /// <summary>
    /// _stateSeq is the sequence of the last committed snapshot or delta. The other three come from
    /// heartbeat headers, and _configRevision can also be set by a ConfigRevision entry.
    /// </summary>
    private uint _stateSeq, _configRevision, _statsSeq, _uptimeMs;

    /// <summary>
    /// One slot per output, written only by OutputSource entries; until then each slot holds (0, 0,
    /// 0).
    /// </summary>
    private readonly DinPixieOutputSource[] _outputSource = Enumerable.Repeat(new DinPixieOutputSource(0, 0, 0), Outputs).ToArray();
    private readonly DinPixieDmxInput[] _dmxInput = Enumerable.Repeat(new DinPixieDmxInput(false, 0), DmxInputs).ToArray();
    private DinPixieShow _show = new(false, false, 0);
    private DinPixieShowImageState _showImage = DinPixieShowImageState.None;
    private readonly bool[] _usbStream = new bool[Outputs];
    /// <summary>
    /// These arrays, _showPositionMs and _droppedFrames are written only by ApplyVolatile, so only
    /// heartbeats change them, never snapshots or deltas.
    /// </summary>
    private readonly ushort[] _outFpsX10 = new ushort[Outputs];
    private readonly ushort[] _dmxRateX10 = new ushort[DmxInputs];
    private readonly ushort[] _dmxSlots = new ushort[DmxInputs];
    private DinPixieOpRunning _opRunning;
    private DinPixieOpLast _opLast;
    private uint _showPositionMs, _droppedFrames;

    /// <summary>Fires after a committed refresh or device push.</summary>
    public event EventHandler? Changed;

    internal DinPixieDeviceState(Action<Exception>? exceptionHandler = null) => _exceptionHandler = exceptionHandler;

    public bool HasSnapshot { get { lock (_gate) return _hasSnapshot; } }

    /// <summary>True when the committed StateSeq matches the last pushed StateSeq.</summary>
    public bool IsInSync { get { lock (_gate) return _hasSnapshot && _pushedSeqValid && _pushedSeq == _stateSeq; } }

    public uint StateSeq { get { lock (_gate) return _stateSeq; } }
    public uint ConfigRevision { get { lock (_gate) return _configRevision; } }
    public uint StatsSeq { get { lock (_gate) return _statsSeq; } }
    public uint UptimeMs { get { lock (_gate) return _uptimeMs; } }

    public DinPixieShow Show { get { lock (_gate) return _show; } }
    public DinPixieShowImageState ShowImage { get { lock (_gate) return _showImage; } }
    public DinPixieOpRunning OpRunning { get { lock (_gate) return _opRunning; } }
    public DinPixieOpLast OpLast { get { lock (_gate) return _opLast; } }
    /// <summary>Atomic running+last.</summary>
    public (DinPixieOpRunning Running, DinPixieOpLast Last) OpRecord { get { lock (_gate) return (_opRunning, _opLast); } }
    public uint ShowPositionMs { get { lock (_gate) return _showPositionMs; } }
    public uint DroppedFrames { get { lock (_gate) return _droppedFrames; } }

    /// <summary>
    /// The index is not range-checked here; a value outside 0..Outputs-1 makes the array access
    /// throw IndexOutOfRangeException.
    /// </summary>
    public DinPixieOutputSource OutputSource(int output) { lock (_gate) return _outputSource[output]; }

    /// <summary>Bit per output still forced by the Test source.</summary>
    public byte TestOutputs
    {
        get
        {
            lock (_gate)
            {
                // Bit i is set when output i's Reason equals ReasonTest, and i & 7 keeps the shift
                // inside a byte. With output 1 on Test and output 0 not, the mask is 0b10 = 2.
                byte mask = 0;
                for (int i = 0; i < _outputSource.Length; i++)
                    if (_outputSource[i].Reason == ReasonTest) mask |= (byte)(1 << (i & 7));
                return mask;
            }
        }
    }
    public DinPixieDmxInput DmxInput(int input) { lock (_gate) return _dmxInput[input]; }
    public bool UsbStream(int output) { lock (_gate) return _usbStream[output]; }
    public ushort OutputFpsX10(int output) { lock (_gate) return _outFpsX10[output]; }
    public ushort DmxRateX10(int input) { lock (_gate) return _dmxRateX10[input]; }
    public ushort DmxSlots(int input) { lock (_gate) return _dmxSlots[input]; }

    /// <summary>Commits a fetched snapshot.</summary>
    internal DinPixieStateApply ApplyFetch(ReadOnlySpan<byte> payload)
    {
        // A payload shorter than the 4-byte StateSeq, or one with a truncated entry, is rejected
        // before the lock is taken, leaving state untouched.
        if (!TryEntries(payload, 4, out var stateSeq, out var entries)) return DinPixieStateApply.NeedsRefresh;

        lock (_gate)
        {
            // ApplyEntries checks all sizes before writing, so NeedsRefresh here also leaves state
            // unchanged; _stateSeq and _hasSnapshot move only after a full apply.
            if (!ApplyEntries(entries)) return DinPixieStateApply.NeedsRefresh;
            _stateSeq = stateSeq;
            _hasSnapshot = true;
        }
        // Notification happens after the lock is released.
        OnChanged();
        return DinPixieStateApply.Applied;
    }

    /// <summary>Last StateSeq the device pushed in a heartbeat.</summary>
    private uint _pushedSeq;
    /// <summary>
    /// Stays false until the first heartbeat, so IsInSync is not true merely because _pushedSeq's
    /// default 0 equals _stateSeq.
    /// </summary>
    private bool _pushedSeqValid;

    /// <summary>Moves the running op to the last op when it is the one that completed.</summary>
    internal void OnOpCompleted(ushort opId, byte kind, byte status)
    {
        lock (_gate)
        {
            // Ignores op id 0 and any completion whose id or kind differs from the running op, so
            // a stale completion leaves the running op in place.
            if (opId == 0 || _opRunning.OpId != opId || _opRunning.Kind != kind) return;
            // The running op is reset to default, and the completion with its status becomes the
            // last op.
            _opRunning = default;
            _opLast = new DinPixieOpLast(opId, kind, status);
        }
        OnChanged();
    }

    /// <summary>Returns NeedsRefresh for StateSeq != last+1.</summary>
    internal DinPixieStateApply ApplyDelta(ReadOnlySpan<byte> payload)
    {
        if (!TryEntries(payload, 4, out var stateSeq, out var entries)) return DinPixieStateApply.NeedsRefresh;

        lock (_gate)
        {
            // unchecked lets the sequence wrap: after 4294967295 the next accepted delta is 0. A
            // gap, a repeated sequence or a delta before any snapshot gets NeedsRefresh instead.
            if (!_hasSnapshot || stateSeq != unchecked(_stateSeq + 1) || !ApplyEntries(entries))
                return DinPixieStateApply.NeedsRefresh;
            _stateSeq = stateSeq;
        }
        OnChanged();
        return DinPixieStateApply.Applied;
    }

    /// <summary>Returns NeedsRefresh when the pushed StateSeq differs from the committed one.</summary>
    internal DinPixieStateApply ApplyHeartbeat(ReadOnlySpan<byte> payload)
    {
        // The heartbeat head is 16 bytes: StateSeq, ConfigRevision, StatsSeq and UptimeMs, each a
        // little-endian u32 at offsets 0, 4, 8 and 12; entries follow.
        if (!TryEntries(payload, 16, out var stateSeq, out var entries))
            return DinPixieStateApply.NeedsRefresh;

        bool inSync;
        bool volatileChanged;
        lock (_gate)
        {
            // These header values are taken from every parsed heartbeat, whether or not it is in
            // sync.
            _configRevision = BinaryPrimitives.ReadUInt32LittleEndian(payload[4..]);
            _statsSeq = BinaryPrimitives.ReadUInt32LittleEndian(payload[8..]);
            _uptimeMs = BinaryPrimitives.ReadUInt32LittleEndian(payload[12..]);
            // Volatile entries are applied regardless of sync; undersized ones are skipped one by
            // one rather than failing the payload.
            volatileChanged = ApplyVolatile(entries);
            _pushedSeq = stateSeq;
            _pushedSeqValid = true;
            // A heartbeat never advances _stateSeq; it only records what the device reported and
            // compares it with the committed value.
            inSync = _hasSnapshot && _stateSeq == stateSeq;
        }

        // In sync: always notify. Out of sync: notify only if a volatile value was written, and
        // still report NeedsRefresh.
        if (inSync) { OnChanged(); return DinPixieStateApply.Applied; }
        if (volatileChanged) OnChanged();

        return DinPixieStateApply.NeedsRefresh;
    }

    /// <summary>
    /// Reads the leading StateSeq, then parses the entries after the fixedSize head without the
    /// config output byte. ToArray copies the bytes, so entry values refer to that copy and not to
    /// the caller's span. On failure, entries is an empty list.
    /// </summary>
    private static bool TryEntries(ReadOnlySpan<byte> payload, int fixedSize, out uint stateSeq, out List<DinPixieEntry> entries)
    {
        entries = new List<DinPixieEntry>();
        stateSeq = 0;
        if (payload.Length < fixedSize) return false;

        stateSeq = BinaryPrimitives.ReadUInt32LittleEndian(payload);
        return DinPixieEntries.TryRead(payload[fixedSize..].ToArray(), false, out entries);
    }

    /// <summary>
    /// Internal tag for each kind of state entry; None marks an id outside every table range.
    /// </summary>
    private enum StateField
    {
        None,
        OutputSource,
        DmxInput,
        ShowState,
        ShowImage,
        UsbStream,
        OpRunning,
        OpLast,
        ConfigRevision,
        OutputFps,
        DmxRate,
        ShowPosition,
        DroppedFrames
    }

    /// <summary>
    /// Each row maps ids Base..Base+Count-1 to a field and item index, along with the minimum value
    /// length that field's decoder reads.
    /// </summary>
    private static readonly (ushort Base, int Count, StateField Field, int MinSize)[] OutputStride;

    static DinPixieDeviceState()
    {
        OutputStride = new (ushort, int, StateField, int)[]
        {
            (DinPixieIds.OutputSource, Outputs, StateField.OutputSource, 6),
            (DinPixieIds.DmxInput, DmxInputs, StateField.DmxInput, 5),
            (DinPixieIds.ShowState, 1, StateField.ShowState, 3),
            (DinPixieIds.ShowImage, 1, StateField.ShowImage, 9),
            (DinPixieIds.UsbStream, Outputs, StateField.UsbStream, 1),
            (DinPixieIds.OpRunning, 1, StateField.OpRunning, 11),
            (DinPixieIds.OpLast, 1, StateField.OpLast, 4),
            (DinPixieIds.ConfigRevision, 1, StateField.ConfigRevision, 4),
            (DinPixieIds.OutputFps, Outputs, StateField.OutputFps, 2),
            (DinPixieIds.DmxRate, DmxInputs, StateField.DmxRate, 4),
            (DinPixieIds.ShowPosition, 1, StateField.ShowPosition, 4),
            (DinPixieIds.DroppedFrames, 1, StateField.DroppedFrames, 4),
        };
    }

    /// <summary>
    /// Linear search over the table. With id = DinPixieIds.DmxInput + 1 the result is (DmxInput, 1,
    /// 5). Unknown ids give (None, 0, 0), so they pass any size check and are then ignored.
    /// </summary>
    private static (StateField Field, int Item, int MinSize) Resolve(ushort id)
    {
        foreach (var (baseId, count, field, minSize) in OutputStride)
        {
            if (id >= baseId && id < baseId + count)
                return (field, id - baseId, minSize);
        }
        return (StateField.None, 0, 0);
    }

    /// <summary>Per-entry minimum size check.</summary>
    private static bool HasRequiredSize(DinPixieEntry entry)
    {
        var (_, _, minSize) = Resolve(entry.Id);
        return entry.Value.Length >= minSize;
    }

    /// <summary>
    /// Works in two passes: the first rejects the whole list if any entry is too short, so a bad
    /// payload writes nothing, and the second decodes. Volatile and unknown ids fall to default and
    /// are ignored here. When an id repeats, the later entry overwrites the earlier one.
    /// </summary>
    private bool ApplyEntries(List<DinPixieEntry> entries)
    {
        foreach (var entry in entries)
            if (!HasRequiredSize(entry)) return false;

        foreach (var entry in entries)
        {
            var value = entry.Value.Span;
            var (field, item, _) = Resolve(entry.Id);

            switch (field)
            {
                case StateField.OutputSource:
                    // The value is two bytes followed by a little-endian u32 at offset 2, hence
                    // the 6-byte minimum.
                    _outputSource[item] = new DinPixieOutputSource(value[0], value[1], BinaryPrimitives.ReadUInt32LittleEndian(value[2..]));
                    break;
                case StateField.DmxInput:
                    _dmxInput[item] = new DinPixieDmxInput(value[0] != 0, BinaryPrimitives.ReadUInt32LittleEndian(value[1..]));
                    break;
                case StateField.ShowState:
                    _show = new DinPixieShow(value[0] != 0, value[1] != 0, value[2]);
                    break;
                case StateField.ShowImage:
                    _showImage = new DinPixieShowImageState(value[0], BinaryPrimitives.ReadUInt32LittleEndian(value[1..]), BinaryPrimitives.ReadUInt32LittleEndian(value[5..]));
                    break;
                case StateField.UsbStream:
                    _usbStream[item] = value[0] != 0;
                    break;
                case StateField.OpRunning:
                    // The value is a u16 op id, a u8 kind, then two u32 at offsets 3 and 7, which
                    // is why the minimum is 11 bytes.
                    _opRunning = new DinPixieOpRunning(BinaryPrimitives.ReadUInt16LittleEndian(value), value[2], BinaryPrimitives.ReadUInt32LittleEndian(value[3..]), BinaryPrimitives.ReadUInt32LittleEndian(value[7..]));
                    break;
                case StateField.OpLast:
                    _opLast = new DinPixieOpLast(BinaryPrimitives.ReadUInt16LittleEndian(value), value[2], value[3]);
                    break;
                case StateField.ConfigRevision:
                    // The same field is also overwritten from every heartbeat header.
                    _configRevision = BinaryPrimitives.ReadUInt32LittleEndian(value);
                    break;
                default:
                    break;
            }
        }

        return true;
    }

    /// <summary>
    /// Handles only the four volatile fields. The return value tells ApplyHeartbeat whether to
    /// notify even when out of sync.
    /// </summary>
    private bool ApplyVolatile(List<DinPixieEntry> entries)
    {
        bool changed = false;
        foreach (var entry in entries)
        {
            if (!HasRequiredSize(entry)) continue;
            var value = entry.Value.Span;
            var (field, item, _) = Resolve(entry.Id);

            switch (field)
            {
                case StateField.OutputFps:
                    _outFpsX10[item] = BinaryPrimitives.ReadUInt16LittleEndian(value);
                    changed = true;
                    break;
                case StateField.DmxRate:
                    _dmxRateX10[item] = BinaryPrimitives.ReadUInt16LittleEndian(value);
                    // A DmxRate entry carries two u16 values: the rate at offset 0 and the slot
                    // count at offset 2, hence the 4-byte minimum.
                    _dmxSlots[item] = BinaryPrimitives.ReadUInt16LittleEndian(value[2..]);
                    changed = true;
                    break;
                case StateField.ShowPosition:
                    _showPositionMs = BinaryPrimitives.ReadUInt32LittleEndian(value);
                    changed = true;
                    break;
                case StateField.DroppedFrames:
                    _droppedFrames = BinaryPrimitives.ReadUInt32LittleEndian(value);
                    changed = true;
                    break;
                default:
                    break;
            }
        }
        return changed;
    }
}
