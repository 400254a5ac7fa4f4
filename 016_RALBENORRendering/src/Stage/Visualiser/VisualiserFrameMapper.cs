using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Data.Fixtures.Wheels;
using RALBENOR.Rendering.Stage.Profiles;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Works out each rigged fixture's head, beam and LED cells from the DMX a frame carries. Holds
/// state between frames and is not safe to call from several threads at once.
/// </summary>
public sealed class VisualiserFrameMapper
{
    // Where each fixture keeps the phase, in turns, of its turning parts in `_positions`.
    private const int GoboRotationSlot = 0;
    private const int PrismRotationSlot = 1;
    private const int GoboShakeSlot = 2;
    private const int MotionSlotsPerFixture = 3;

    private static readonly float SlotRounding = Constants.avb(7);
    private static readonly float UnboundedGain = Constants.avb(29);
    private static readonly float BaseEdgeSoftness = Constants.avb(34);
    private static readonly float FrostSpread = Constants.avb(53);
    private static readonly float ShakeAmplitude = Constants.avb(55);
    private static readonly float BeamEdgeSoftness = Constants.avb(57);
    private static readonly float MaxIntensityGain = Constants.avb(123);
    private static readonly float WheelEndPosition = Constants.avb(165);
    private static readonly float ReferenceHalfAngleDegrees = Constants.avb(168);
    private static readonly double SoftnessAtFocusMin = Constants.bn(11);
    private static readonly double SoftnessAtFocusMax = Constants.bn(12);
    private static readonly double IrisClosedAperture = Constants.bn(13);
    private static readonly double DefaultWheelSpeed = Constants.bn(14);
    private static readonly double StrobeRateRange = Constants.bn(15);

    private readonly ImmutableArray<FixtureProfile> _profiles;

    private readonly MovingHeadState[] _states;
    private readonly float[] _positions;

    // Where each colour and gobo wheel has turned to, carried between frames, and where each
    // fixture's wheels start in those lists.
    private readonly float[] _colourWheelPositions;
    private readonly int[] _colourWheelStarts;
    private readonly float[] _goboWheelPositions;
    private readonly int[] _goboWheelStarts;

    // Scratch buffers, sized for the fixture with the most colour wheels.
    private readonly Vector3[] _wheelRgbs;
    private readonly Vector3[] _wheelSplitRgbs;

    private readonly CellLight[] _cells;
    private readonly int[] _cellStarts;
    private readonly byte[] _dmx;
    private readonly int[] _dmxStarts;
    private readonly bool[] _animating;
    private readonly bool[] _adopted;
    private ImmutableArray<float?> _beams;
    private readonly bool[] _unmapped;
    private readonly int[] _dirty;
    private readonly CellLight[] _cellScratch;

    // The send time of the last dated frame, and whether there has been one.
    private long _lastUtcTicks;
    private bool _tickKnown;

    // Whether the first frame has been mapped.
    private bool _applied;

    // True until a frame with a send time has been mapped.
    private bool _awaitingSentTime;

    // Set while mapping a fixture when anything of it moved or flashed this step.
    private bool _stepEased;

    private static readonly float[] SrgbToLinearLut = BuildSrgbToLinearLut();
    private static readonly float ReferenceSolidAngle = SolidAngle(ReferenceHalfAngleDegrees);

    /// <summary>The fixtures in the composition's order, each with its profile.</summary>
    public VisualiserFrameMapper(ImmutableArray<FixtureProfile> profiles)
    {
        _awaitingSentTime = true;
        _profiles = profiles;

        _states = new MovingHeadState[profiles.Length];
        _positions = new float[profiles.Length * MotionSlotsPerFixture];

        _unmapped = new bool[profiles.Length];
        _adopted = new bool[profiles.Length];
        _animating = new bool[profiles.Length];

        _dirty = new int[profiles.Length];

        _cellStarts = new int[profiles.Length];

        var cellCount = 0;
        var maxCells = 0;

        for (var i = 0; i < profiles.Length; i += 1)
        {
            _cellStarts[i] = cellCount;
            cellCount += profiles[i].Cells.Length;
            maxCells = int.Max(maxCells, profiles[i].Cells.Length);
        }

        _cells = new CellLight[cellCount];
        _cellScratch = new CellLight[maxCells];

        // Where each fixture's channels start in the flat byte list.
        _dmxStarts = new int[profiles.Length];

        var totalChannels = 0;

        for (var i = 0; i < profiles.Length; i += 1)
        {
            _dmxStarts[i] = totalChannels;
            totalChannels += int.Max(0, profiles[i].ChannelCount);
        }

        _dmx = new byte[totalChannels];

        _colourWheelStarts = new int[profiles.Length];
        _goboWheelStarts = new int[profiles.Length];

        var goboTotal = 0;
        var colourTotal = 0;
        var maxWheelsAFixture = 0;

        for (var i = 0; i < profiles.Length; i += 1)
        {
            _colourWheelStarts[i] = colourTotal;
            _goboWheelStarts[i] = goboTotal;

            goboTotal += profiles[i].Beam.GoboWheels.Length;
            colourTotal += profiles[i].Beam.ColourWheels.Length;
            maxWheelsAFixture = int.Max(maxWheelsAFixture, profiles[i].Beam.ColourWheels.Length);
        }

        _colourWheelPositions = new float[colourTotal];
        _goboWheelPositions = new float[goboTotal];

        _wheelRgbs = new Vector3[maxWheelsAFixture];
        _wheelSplitRgbs = new Vector3[maxWheelsAFixture];
    }

    /// <summary>Every fixture's cells, in the composition's and profile's order, grouped by fixture by `CellsOf`.</summary>
    public ReadOnlySpan<CellLight> Cells => _cells;

    /// <summary>Every fixture's state, indexed like the fixtures.</summary>
    public ReadOnlySpan<MovingHeadState> States => _states;

    /// <summary>
    /// Which rows of `Cells` belong to the described fixture -- its start and its count.
    /// </summary>
    public (int Start, int Count) CellsOf(int fixture) => (_cellStarts[fixture], _profiles[fixture].Cells.Length);

    /// <summary>Whether something of this fixture moved or flashed in the last `Map`, so it is mapped again on the next frame.</summary>
    public bool IsAnimating(int fixture) => _animating[fixture];

    /// <summary>
    /// Maps a frame. Time between frames is measured by their send times.
    /// </summary>
    /// <remarks>
    /// Returned indexes describe the fixtures whose state or cells changed. The span is borrowed and
    /// holds until this is called again.
    /// </remarks>
    public ReadOnlySpan<int> Map(ReadOnlySpan<byte> frame, DateTimeOffset sentAtUtc)
    {
        var sentTicks = sentAtUtc.UtcTicks;
        var elapsed = Elapsed(sentAtUtc);

        var dirty = 0;

        for (var i = 0; i < _states.Length; i += 1)
        {
            var changed = GrowDmx(i, frame);

            // A fixture is mapped again when this is the first frame, its channels changed,
            // something of it moved or flashed last time, or its rigged beam changed. Anything
            // else keeps its last state and cells untouched.
            if (!_applied || changed || _animating[i] || _unmapped[i])
            {
                _unmapped[i] = false;

                var (start, count) = CellsOf(i);

                // The fixture's old cells are copied aside before mapping overwrites them in
                // place, so the comparison below sees the real before and after.
                var before = _cellScratch.AsSpan(0, count);
                _cells.AsSpan(start, count).CopyTo(before);

                var previousState = _states[i];
                _stepEased = false;

                // Until a dated frame has been mapped, only fixtures carried over from a replaced
                // mapper get elapsed time; the rest start their turning parts from standstill so
                // they do not jump by the gap since the old mapper's last frame.
                _states[i] = MapFixture(i, _profiles[i], frame, sentTicks, _awaitingSentTime && !_adopted[i] ? 0 : elapsed);
                // `_stepEased` is cleared just above and set by `Turn` or `Strobe` while this
                // fixture is mapped, so it reflects this fixture alone.
                _animating[i] = _stepEased;

                // On the first frame every mapped fixture is reported even when its state equals
                // the default, so callers receive a full picture once.
                if (!_applied || !previousState.Equals(_states[i]) || !before.SequenceEqual(_cells.AsSpan(start, count)))
                {
                    _dirty[dirty] = i;
                    dirty += 1;
                }
            }
        }

        _applied = true;

        // An undated frame leaves the mapper waiting, so the first dated frame still maps
        // non-adopted fixtures with zero elapsed time.
        if (sentAtUtc != default)
        {
            _awaitingSentTime = false;
        }

        // The span views `_dirty`, which the next call overwrites.
        return _dirty.AsSpan(0, dirty);
    }

    // Stores the fixture's channels of this frame and says whether they differ from the last ones.
    private bool GrowDmx(int fixture, ReadOnlySpan<byte> frame)
    {
        var profile = _profiles[fixture];

        // Each fixture owns `ChannelCount` bytes of `_dmx`, starting at its `_dmxStarts` entry; a
        // negative count owns none.
        var streets = _dmx.AsSpan(_dmxStarts[fixture], int.Max(0, profile.ChannelCount));

        var start = int.Max(0, profile.FirstChannel);
        // Only the part of the fixture's channels the frame actually carries is copied. For
        // example a fixture at first channel 10 with 4 channels and a 12-byte frame keeps 2 bytes.
        var length = int.Clamp(frame.Length - start, 0, streets.Length);

        var changed = false;
        var kept = length > 0 ? frame.Slice(start, length) : ReadOnlySpan<byte>.Empty;

        if (!kept.SequenceEqual(streets.Slice(0, length)))
        {
            kept.CopyTo(streets);
            changed = true;
        }

        // Channels beyond the frame's end are treated as zero, and clearing them counts as a
        // change, so a shortened frame still remaps the fixture.
        var above = streets.Slice(length);

        if (above.ContainsAnyExcept((byte)0))
        {
            above.Clear();
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Records each fixture's rigged beam value, by fixture index. A fixture whose value changed is
    /// mapped again on the next frame. Returns whether any changed.
    /// </summary>
    public bool RigBeams(ImmutableArray<float?> beams)
    {
        // The same array instance means nothing changed; a comparison by fixture follows
        // otherwise.
        if (beams == _beams)
        {
            return false;
        }

        var changed = false;

        for (var i = 0; i < _profiles.Length; i += 1)
        {
            // A default or too-short array reads as null for that fixture, so growing from an
            // empty array to nulls is not a change.
            if (Beam(_beams, i) != Beam(beams, i))
            {
                _unmapped[i] = true;
                changed = true;
            }
        }

        _beams = beams;

        return changed;
    }

    private static float? Beam(ImmutableArray<float?> beams, int fixture) =>
        beams.IsDefault || (uint)fixture >= (uint)beams.Length ? null : beams[fixture];

    /// <summary>
    /// Carries the frame clock over from `from`, the mapper this one replaces, and, for every fixture
    /// matched by id, the phases of its turning parts and the positions of its wheels.
    /// </summary>
    /// <remarks>
    /// Must be called before the first frame is mapped.
    /// </remarks>
    public void CarryTimeFrom(VisualiserFrameMapper from)
    {
        ArgumentNullException.ThrowIfNull(from);

        // Once a frame has been mapped, wheels and phases have already been advanced from zero,
        // and carrying over afterwards would overwrite them.
        if (_applied)
        {
            throw new InvalidOperationException("The clock is carried before the first frame the new output is mapped.");
        }

        _lastUtcTicks = from._lastUtcTicks;
        _tickKnown = from._tickKnown;

        var fromRows = new Dictionary<Guid, int>(from._profiles.Length);

        for (var row = 0; row < from._profiles.Length; row += 1)
        {
            // With duplicate ids in the old mapper the first row wins.
            fromRows.TryAdd(from._profiles[row].FixtureId, row);
        }

        for (var row = 0; row < _profiles.Length; row += 1)
        {
            if (!fromRows.TryGetValue(_profiles[row].FixtureId, out var previous))
            {
                continue;
            }

            // Adopted fixtures are given real elapsed time on the first frame rather than zero.
            _adopted[row] = true;

            from._positions.AsSpan(previous * MotionSlotsPerFixture, MotionSlotsPerFixture)
                .CopyTo(_positions.AsSpan(row * MotionSlotsPerFixture, MotionSlotsPerFixture));

            CarryWheels(from._colourWheelPositions, from._colourWheelStarts[previous], from._profiles[previous].Beam.ColourWheels.Length, _colourWheelPositions, _colourWheelStarts[row], _profiles[row].Beam.ColourWheels.Length);
            CarryWheels(from._goboWheelPositions, from._goboWheelStarts[previous], from._profiles[previous].Beam.GoboWheels.Length, _goboWheelPositions, _goboWheelStarts[row], _profiles[row].Beam.GoboWheels.Length);
        }
    }

    /// <summary>A wheel that kept its index keeps where it was turned.</summary>
    private static void CarryWheels(float[] from, int fromStart, int fromCount, float[] to, int toStart, int toCount)
    {
        // Only the wheels both profiles share by index are carried; extra new wheels stay at
        // position zero.
        var shared = int.Min(fromCount, toCount);

        from.AsSpan(fromStart, shared).CopyTo(to.AsSpan(toStart, shared));
    }

    // Seconds since the last dated frame; zero for an undated frame, the first dated one, or one sent earlier.
    private double Elapsed(DateTimeOffset sentAtUtc)
    {
        if (sentAtUtc == default)
        {
            return 0;
        }

        var ticks = sentAtUtc.UtcTicks;
        // A frame sent at or before the last one yields zero, so time never runs backwards; its
        // time is still recorded as the latest. For example two frames half a second apart give
        // 5,000,000 ticks, which is 0.5 seconds.
        var seconds = _tickKnown && ticks > _lastUtcTicks ? (ticks - _lastUtcTicks) / (double)TimeSpan.TicksPerSecond : 0;

        _lastUtcTicks = ticks;
        _tickKnown = true;

        return seconds;
    }

    /// <summary>Maps one fixture of a frame into its state and writes its cells.</summary>
    private MovingHeadState MapFixture(int fixture, FixtureProfile profile, ReadOnlySpan<byte> dmx, long sentTicks, double seconds)
    {
        var pan = profile.Pan is { } panRef ? PanTiltScale.ToDegrees(Level(dmx, panRef), profile.PanRangeDegrees) : 0f;
        var tilt = profile.Tilt is { } tiltRef ? PanTiltScale.ToDegrees(Level(dmx, tiltRef), profile.TiltRangeDegrees) : 0f;

        // `primaryRgb` is the beam's colour, `splitRgb` what a split colour slot makes of it.
        var colourSplit = TryColour(fixture, profile, dmx, seconds, out var primaryRgb, out var splitRgb);

        // Without a dimmer channel the brightest mixed component, including a split colour, stands
        // in for the level.
        var emitterDimmer = MaxComponent(primaryRgb);

        if (colourSplit)
        {
            emitterDimmer = Math.Max(emitterDimmer, MaxComponent(splitRgb));
        }

        float level;

        if (profile.Dimmer is { } dimmerChannel)
        {
            level = Level(dmx, dimmerChannel);
        }
        else
        {
            // No dimmer: the strongest emitter is the level, and the colour is scaled up to full.
            level = emitterDimmer;

            if (profile.Colour is ColourModel.Rgb or ColourModel.Rgbw or ColourModel.Cmy)
            {
                // The colour is normalised so its strongest component is 1, and the level carries
                // the brightness; black becomes white at level zero rather than dividing by zero.
                primaryRgb = emitterDimmer > 0 ? primaryRgb / emitterDimmer : Vector3.One;
                splitRgb = emitterDimmer > 0 ? splitRgb / emitterDimmer : Vector3.One;
            }
        }

        var strobe = Strobe(profile, dmx, sentTicks);

        // The strobe multiplies after the dimmer, so a closed shutter darkens the fixture whatever
        // the dimmer says.
        level *= strobe;

        var colour = ToLinear(primaryRgb);

        // A fixture with status channels shows its status light, fully on while any of them is up.
        if (!profile.StatusChannels.IsDefaultOrEmpty)
        {
            // Status channels override colour and level entirely, including the strobe.
            colour = ToLinear(BeamColour.StatusLight);
            level = AnyChannelUp(dmx, profile.StatusChannels) ? 1f : 0f;
        }

        var cellCount = profile.Cells.Length;

        if (cellCount == 1)
        {
            // A single cell takes the fixture's colour and level directly; multi-cell fixtures
            // replace both with the cells' combined result.
            _cells[_cellStarts[fixture]] = new CellLight(colour, level);
        }
        else if (cellCount > 1)
        {
            (colour, level) = MapCells(profile, dmx, _cellStarts[fixture], strobe);
        }

        var look = MapBeam(
            profile.Beam, profile.Optics.Rigged(Beam(_beams, fixture)), dmx,
            _positions.AsSpan(fixture * MotionSlotsPerFixture, MotionSlotsPerFixture),
            _goboWheelPositions.AsSpan(_goboWheelStarts[fixture], profile.Beam.GoboWheels.Length),
            seconds,
            colourSplit ? ToLinear(splitRgb) : Vector3.Zero,
            colourSplit);

        return new MovingHeadState(pan, tilt, colour, level, look);
    }

    /// <summary>Writes each cell's light and returns the colour and level of the fixture as a whole.</summary>
    /// <remarks>
    /// Every cell is filtered by the fixture's colour wheels and colour temperature. With a dimmer, the
    /// fixture's colour is the cells' average; without one, it is the average light scaled to full,
    /// and its strongest component is the level.
    /// </remarks>
    private (Vector3 Colour, float Level) MapCells(FixtureProfile profile, ReadOnlySpan<byte> dmx, int firstCell, float strobe)
    {
        var wheelRgbs = _wheelRgbs.AsSpan(0, profile.Beam.ColourWheels.Length);

        var colourScale = profile.Beam.Cto is { } ctoRef ? Level(dmx, ctoRef) : 0f;
        float? dimmer = profile.Dimmer is { } dimmerRef ? Level(dmx, dimmerRef) : null;

        var cells = profile.Cells;
        var colourSum = Vector3.Zero;
        var lightSum = Vector3.Zero;

        for (var i = 0; i < cells.Length; i += 1)
        {
            var cell = cells[i];
            var channels = cell.ColourChannels;
            var filter = Vector3.One;
            var subtract = Vector3.Zero;

            switch (cell.Colour)
            {
                case ColourModel.Rgb:
                    filter = Rgb(dmx, channels[0], channels[1], channels[2]);
                    break;
                case ColourModel.Rgbw:
                    // White adds equally to red, green and blue, capped at 1 per component.
                    filter = Vector3.Min(Vector3.One, Rgb(dmx, channels[0], channels[1], channels[2]) + new Vector3(Byte(dmx, channels[3].AbsoluteIndex) / 255f));
                    break;
                case ColourModel.Cmy:
                    subtract = Rgb(dmx, channels[0], channels[1], channels[2]);
                    break;
                default:
                    // Any other model takes the highest of the cell's channels as a grey level.
                    var strongest = 0;

                    foreach (var channel in channels)
                    {
                        strongest = Math.Max(strongest, Byte(dmx, channel.AbsoluteIndex));
                    }

                    filter = new Vector3(strongest / 255f);
                    break;
            }

            var rgb = BeamColour.Combine(filter, subtract, colourScale, wheelRgbs);

            float cellLevel;

            if (dimmer is { } fixtureLevel)
            {
                cellLevel = fixtureLevel;
            }
            else
            {
                cellLevel = MaxComponent(rgb);
                // Each cell without a fixture dimmer is normalised like the whole fixture:
                // strongest component 1, level carrying brightness.
                rgb = cellLevel > 0 ? rgb / cellLevel : Vector3.One;
            }

            cellLevel *= strobe;

            var linear = ToLinear(rgb);

            _cells[firstCell + i] = new CellLight(linear, cellLevel);

            colourSum += linear;
            lightSum += linear * cellLevel;
        }

        if (dimmer is { } level)
        {
            // With a dimmer the fixture colour is the plain mean of cell colours, unweighted by
            // their levels.
            return (colourSum / cells.Length, level * strobe);
        }

        var average = lightSum / cells.Length;
        var peak = MaxComponent(average);

        // Without a dimmer the level-weighted mean is normalised; for example cells at half and
        // full red average 0.75 red, giving colour full red at level 0.75.
        return (peak > 0 ? average / peak : Vector3.One, peak);
    }

    /// <summary>The beam's spread, edge, gobo, prism and intensity for this frame.</summary>
    /// <remarks>
    /// `motion` holds the fixture's gobo rotation, prism rotation and gobo shake phases;
    /// `goboWheelPositions` its gobo wheels' positions. Both are advanced by `seconds`.
    /// </remarks>
    private BeamLook MapBeam(
        BeamCapabilities beam, BeamOptics optics, ReadOnlySpan<byte> dmx,
        Span<float> motion, Span<float> goboWheelPositions,
        double seconds, Vector3 splitColour, bool colourSplit)
    {
        var character = optics.Character;

        var halfAngle =
            beam.Zoom is { } zoom ?
                FixtureBeam.BeamHalfAngleDegrees(Byte(dmx, zoom.Channel.AbsoluteIndex), zoom.FullAngleAtMinDegrees, zoom.FullAngleAtMaxDegrees) :
                optics.FixedFullAngleDegrees * 0.5f;

        var focus = beam.Focus is { } focusChannel ? Byte(dmx, focusChannel.Channel.AbsoluteIndex) / 255f : 0f;
        var frost = beam.Frost is { } frostChannel ? FunctionLevel(frostChannel, dmx) : 0f;
        var iris = beam.Iris is { } irisChannel ? FunctionLevel(irisChannel, dmx) : 0f;

        var focusSoftness = (float)WheelMath.Lerp(SoftnessAtFocusMin, SoftnessAtFocusMax, focus);
        // Character sets the base softness, focus moves it around the base constant, and frost
        // adds up to half; the sum is clamped to 0 to 1 below.
        var edgeSoftness = CharacterSoftness(character) + (focusSoftness - BaseEdgeSoftness) + 0.5f * frost;

        var (goboWheel, goboSlot, shake) = GoboOnBeam(beam.GoboWheels, dmx, motion, goboWheelPositions, seconds);
        var prismFacets = PrismFacets(beam.Prism, dmx, motion, seconds);

        // Frost only widens the beam; the zoom or fixed angle sets the half angle it widens.
        var spread = halfAngle * (1f + FrostSpread * frost);

        return new BeamLook(
            spread,
            (float)WheelMath.Lerp(1.0, IrisClosedAperture, iris),
            Math.Clamp(edgeSoftness, 0f, 1f),
            splitColour, colourSplit,
            goboWheel, goboSlot, motion[GoboRotationSlot] * 360f, shake,
            Math.Clamp(focus + frost, 0f, 1f),
            prismFacets, prismFacets > 1 ? motion[PrismRotationSlot] * 360f : 0f,
            character, optics.FieldAngleScale,
            Intensity(spread, optics.Output),
            optics.GlowOnly);
    }

    private static float CharacterSoftness(BeamCharacter character) => character switch
    {
        BeamCharacter.Beam => BeamEdgeSoftness,
        BeamCharacter.Wash => 1f,
        _ => BaseEdgeSoftness,
    };

    // The output scaled by how much tighter the beam is than the reference one, with the gain bounded.
    private static float Intensity(float halfAngle, float output)
    {
        var solidAngle = SolidAngle(halfAngle);
        var cap = MaxIntensityGain;
        // A zero solid angle, from a zero half angle, would divide by zero, so a fixed gain is
        // used instead.
        var gain = solidAngle > 0 ? ReferenceSolidAngle / solidAngle : UnboundedGain;
        // The gain saturates toward the cap: g·c/(c+g−1) is 1 when g is 1 and approaches c as g
        // grows, so a very tight beam never exceeds the cap times the output.
        var limited = float.IsPositiveInfinity(gain) ? cap : gain * cap / (cap + gain - 1f);

        return output * limited;
    }

    // The solid angle of a cone with the given half angle in degrees.
    private static float SolidAngle(float halfAngleDegrees) =>
        MathF.Tau * (1f - MathF.Cos(halfAngleDegrees * MathF.PI / 180f));

    // A channel function's level: the plain byte when it has no ranges, else the level its range gives.
    private static float FunctionLevel(ChannelFunction function, ReadOnlySpan<byte> dmx)
    {
        var value = Byte(dmx, function.Channel.AbsoluteIndex);

        if (function.Ranges.IsEmpty)
        {
            return value / 255f;
        }

        // A value outside every range, or in a range without a level, gives zero.
        var index = WheelMath.IndexAt<FunctionRange>(function.Ranges, value);

        if (index >= 0 && function.Ranges[index].Level is { } level)
        {
            return (float)WheelMath.Lerp(level.AtMin, level.AtMax, FractionIn(function.Ranges[index], value));
        }

        return 0f;
    }

    // The first wheel showing a gobo that is not open: its index, its slot and its shake offset.
    // Every wheel's position is advanced; when no gobo shows, the first wheel with a rotation channel drives the gobo rotation.
    private (int Wheel, int Slot, Vector2 Shake) GoboOnBeam(ImmutableArray<WheelCapability> wheels, ReadOnlySpan<byte> dmx, Span<float> motion, Span<float> wheelPositions, double seconds)
    {
        var found = (Wheel: -1, Slot: -1, Shake: Vector2.Zero);

        for (var i = 0; i < wheels.Length; i += 1)
        {
            var wheel = wheels[i];
            var ranges = wheel.Index.Ranges;
            var value = Byte(dmx, wheel.Index.Channel.AbsoluteIndex);
            var index = WheelMath.IndexAt<FunctionRange>(ranges, value);

            if (index < 0)
            {
                continue;
            }

            var range = ranges[index];
            // Every wheel is advanced even after a gobo has been found, so hidden wheels keep
            // spinning.
            var slot = WheelSlot(range, value, wheel.Slots.Length, ref wheelPositions[i], seconds, out var bySlot);

            // Only the first wheel with a non-open slot is shown; later ones are still moved but
            // skipped here.
            if (slot == 0 || found.Wheel >= 0 || (uint)(slot - 1) >= (uint)wheel.Slots.Length || wheel.Slots[slot - 1].IsOpen)
            {
                continue;
            }

            var shake = Vector2.Zero;

            // Shake only applies when the range itself picks the slot, not when the wheel spins or
            // indexes to it.
            if (bySlot && FunctionCategories.ShakesGobo(range.Category))
            {
                motion[GoboShakeSlot] = Turn(motion[GoboShakeSlot], Speed(range, value), seconds);
                shake = new Vector2(ShakeAmplitude * MathF.Sin(MathF.Tau * motion[GoboShakeSlot]), 0f);
            }

            if (wheel.Rotation is not null)
            {
                Rotate(wheel.Rotation, dmx, motion, GoboRotationSlot, seconds, WheelRotation.ModeOf<FunctionRange>(ranges, index));
            }
            else if (WheelRotation.TurnsByItself(range.Category))
            {
                // A self-turning range without its own speed turns at the default speed.
                motion[GoboRotationSlot] = Turn(motion[GoboRotationSlot], range.Speed.HasValue ? Speed(range, value) : DefaultWheelSpeed, seconds);
            }

            found = (i, slot, shake);
        }

        if (found.Wheel >= 0)
        {
            return found;
        }

        // With no gobo showing, the rotation of the first wheel that has a rotation channel still
        // advances, so the phase continues when a gobo returns.
        for (var i = 0; i < wheels.Length; i += 1)
        {
            if (wheels[i].Rotation is not null)
            {
                var function = wheels[i].Index;
                var index = WheelMath.IndexAt<FunctionRange>(function.Ranges, Byte(dmx, function.Channel.AbsoluteIndex));

                Rotate(wheels[i].Rotation, dmx, motion, GoboRotationSlot, seconds, WheelRotation.ModeOf<FunctionRange>(function.Ranges, index));
                break;
            }
        }

        return (-1, -1, Vector2.Zero);
    }

    // How many facets the prism puts in the beam, one when none; advances its rotation.
    private int PrismFacets(WheelCapability prism, ReadOnlySpan<byte> dmx, Span<float> motion, double seconds)
    {
        if (prism is null)
        {
            return 1;
        }

        var ranges = prism.Index.Ranges;
        var index = WheelMath.IndexAt<FunctionRange>(ranges, Byte(dmx, prism.Index.Channel.AbsoluteIndex));

        // A prism without a separate rotation channel reads rotation from its index channel's
        // ranges.
        if (prism.Rotation is { } rotation)
        {
            Rotate(rotation, dmx, motion, PrismRotationSlot, seconds, WheelRotation.ModeOf<FunctionRange>(ranges, index));
        }
        else
        {
            Rotate(prism.Index, dmx, motion, PrismRotationSlot, seconds);
        }

        // Rotation is advanced before this check, so it keeps turning while the prism is out.
        if (index < 0 || !FunctionCategories.PutsPrismIn(ranges[index].Category))
        {
            return 1;
        }

        if (ranges[index].Slot is { } slot && (uint)(slot - 1) < (uint)prism.Slots.Length && prism.Slots[slot - 1].Facets > 0)
        {
            return prism.Slots[slot - 1].Facets;
        }

        // A prism range without a usable slot and facet count shows three facets.
        return 3;
    }

    // Sets or advances the phase in `motion[slot]` from a rotation channel; says whether the channel drives it.
    private bool Rotate(ChannelFunction function, ReadOnlySpan<byte> dmx, Span<float> motion, int slot, double seconds, RotationMode mode = default)
    {
        if (function is null)
        {
            return false;
        }

        var value = Byte(dmx, function.Channel.AbsoluteIndex);
        var index = WheelRotation.RangeAt<FunctionRange>(function.Ranges, value, mode);

        if (index < 0)
        {
            return false;
        }

        var range = function.Ranges[index];

        if (FunctionCategories.Indexes(range.Category))
        {
            var degrees = WheelMath.Lerp(range.PhysicalFrom.GetValueOrDefault(), range.PhysicalTo.GetValueOrDefault(360f), FractionIn(range, value));
            // Indexed rotation sets an absolute phase: for example 450 degrees gives 1.25 turns,
            // kept as 0.25.
            motion[slot] = Advance(0f, degrees / 360.0, 1.0);
            return true;
        }

        if (FunctionCategories.Stops(range.Category))
        {
            // Stop ranges hold the current phase and still count as driving it.
            return true;
        }

        if (!FunctionCategories.Turns(range.Category))
        {
            return false;
        }

        motion[slot] = Turn(motion[slot], Speed(range, value), seconds);
        return true;
    }

    // The 1-based slot at a wheel position, or -1 for a wheel without slots.
    private static int SlotAt(float position, int slotCount)
    {
        if (slotCount != 0)
        {
            // The position is scaled by the slot count and rounded by `SlotRounding`; the result
            // is clamped so a position near 1 never passes the last slot.
            return Math.Min((int)(position * slotCount + SlotRounding), slotCount - 1) + 1;
        }

        return -1;
    }

    // Moves the wheel as its range asks and returns the 1-based slot on the beam, zero for none.
    // `bySlot` says whether the range names the slot itself.
    private int WheelSlot(FunctionRange range, byte value, int slotCount, ref float position, double seconds, out bool bySlot)
    {
        bySlot = false;

        var category = range.Category;

        if (FunctionCategories.SpinsGoboWheel(category) || FunctionCategories.SpinsColourWheel(category))
        {
            position = Turn(position, Speed(range, value), seconds);
            return SlotAt(position, slotCount);
        }

        if (FunctionCategories.Stops(category))
        {
            return SlotAt(position, slotCount);
        }

        if (FunctionCategories.IndexesWheel(category))
        {
            var turns = WheelMath.Lerp(range.PhysicalFrom.GetValueOrDefault(), range.PhysicalTo.GetValueOrDefault(360f), FractionIn(range, value)) / 360.0;

            position =
                turns >= 0 && turns < 1 ? (float)turns :
                turns >= 1 ? WheelEndPosition :
                Advance(0f, turns, 1.0);

            return SlotAt(position, slotCount);
        }

        if (range.Slot is not { } slot)
        {
            return 0;
        }

        bySlot = true;

        // A slot outside the wheel leaves the position where it was but is still returned; callers
        // range-check it.
        if (slotCount > 0 && (uint)(slot - 1) < (uint)slotCount)
        {
            position = (float)(slot - 1) / slotCount;
        }

        return slot;
    }

    private static double FractionIn(FunctionRange range, byte value) =>
        Math.Clamp(WheelMath.FractionIn(range.Min, range.Max, value), 0.0, 1.0);

    // Turns a second the range asks for at this value, zero when it gives no speed.
    private static double Speed(FunctionRange range, byte value)
    {
        if (range.Speed is not { } speed)
        {
            return 0.0;
        }

        return WheelMath.Lerp(speed.AtMin, speed.AtMax, FractionIn(range, value));
    }

    private float Turn(float phase, double turnsPerSecond, double seconds)
    {
        if (turnsPerSecond != 0)
        {
            // Any nonzero speed marks the fixture as animating so it is remapped next frame, even
            // when elapsed time is zero.
            _stepEased = true;
        }

        return Advance(phase, turnsPerSecond, seconds);
    }

    // The phase moved on by `rate * seconds` turns, kept within [0, 1).
    private static float Advance(float phase, double rate, double seconds)
    {
        // The product is reduced first so large elapsed times keep precision. For example phase
        // 0.9, rate 0.5 for 0.4 seconds gives 0.1; phase 0.1 at −1 turn a second for 0.3 seconds
        // gives 0.8.
        var next = (phase + rate * seconds % 1.0) % 1.0;

        if (next < 0)
        {
            next += 1.0;
        }

        var result = (float)next;

        // Float rounding can make a value just under 1 become 1, and non-finite input gives NaN;
        // both reset to zero to keep the phase in [0, 1).
        if (!float.IsFinite(result) || !(result < 1f))
        {
            return 0f;
        }

        return result;
    }

    // A channel's level from zero to one, sixteen bits when it has a fine channel.
    private static float Level(ReadOnlySpan<byte> dmx, ChannelRef channel)
    {
        var coarse = Byte(dmx, channel.AbsoluteIndex);

        if (channel.FineAbsoluteIndex is not { } fine)
        {
            return coarse / 255f;
        }

        // Coarse is the high byte: coarse 128 with fine 0 gives 32768/65535, about 0.5.
        return (coarse << 8 | Byte(dmx, fine)) / 65535f;
    }

    // A channel's byte, zero where the frame is too short to carry it.
    private static byte Byte(ReadOnlySpan<byte> dmx, int index)
    {
        // The unsigned compare also rejects negative indexes.
        if ((uint)index >= (uint)dmx.Length)
        {
            return 0;
        }

        return dmx[index];
    }

    private static bool AnyChannelUp(ReadOnlySpan<byte> dmx, ImmutableArray<ChannelRef> channels)
    {
        foreach (var channel in channels)
        {
            if (Byte(dmx, channel.AbsoluteIndex) > 0)
            {
                return true;
            }
        }

        return false;
    }

    // The beam's colour from its mixing channels, colour temperature and colour wheels. Returns whether a
    // wheel shows a split slot, in which case `splitRgb` is the colour with the split halves.
    private bool TryColour(int fixture, FixtureProfile profile, ReadOnlySpan<byte> dmx, double seconds, out Vector3 primaryRgb, out Vector3 splitRgb)
    {
        var channels = profile.ColourChannels;
        var wheels = profile.Beam.ColourWheels;

        // A fixture with no colour means at all shows warm white with no split.
        if (profile.Colour == ColourModel.None && wheels.IsEmpty && profile.Beam.Cto is null)
        {
            primaryRgb = splitRgb = BeamColour.WarmWhite;
            return false;
        }

        var filter = Vector3.One;
        var subtract = Vector3.Zero;

        switch (profile.Colour)
        {
            case ColourModel.Rgb:
                filter = Rgb(dmx, channels[0], channels[1], channels[2]);
                break;
            case ColourModel.Rgbw:
                filter = Vector3.Min(Vector3.One, Rgb(dmx, channels[0], channels[1], channels[2]) + new Vector3(Byte(dmx, channels[3].AbsoluteIndex) / 255f));
                break;
            case ColourModel.Cmy:
                subtract = Rgb(dmx, channels[0], channels[1], channels[2]);
                break;
        }

        var cto = profile.Beam.Cto is { } ctoRef ? Level(dmx, ctoRef) : 0f;

        var wheelRgbs = _wheelRgbs.AsSpan(0, wheels.Length);
        var wheelSplitRgbs = _wheelSplitRgbs.AsSpan(0, wheels.Length);
        var positions = _colourWheelPositions.AsSpan(_colourWheelStarts[fixture], wheels.Length);

        var anySplit = false;

        for (var i = 0; i < wheels.Length; i += 1)
        {
            anySplit |= ColourWheel(wheels[i], dmx, ref positions[i], seconds, out wheelRgbs[i], out wheelSplitRgbs[i]);
        }

        primaryRgb = BeamColour.Combine(filter, subtract, cto, wheelRgbs);
        // Without a split slot the split colour equals the primary one.
        splitRgb = anySplit ? BeamColour.Combine(filter, subtract, cto, wheelSplitRgbs) : primaryRgb;

        return anySplit;
    }

    private static Vector3 Rgb(ReadOnlySpan<byte> dmx, ChannelRef red, ChannelRef green, ChannelRef blue) =>
        new(Byte(dmx, red.AbsoluteIndex) / 255f, Byte(dmx, green.AbsoluteIndex) / 255f, Byte(dmx, blue.AbsoluteIndex) / 255f);

    private static float MaxComponent(Vector3 rgb) => Math.Max(rgb.X, Math.Max(rgb.Y, rgb.Z));

    // The filter of the colour wheel's slot on the beam, white when open or none. Returns whether the slot is split.
    private bool ColourWheel(WheelCapability wheel, ReadOnlySpan<byte> dmx, ref float position, double seconds, out Vector3 rgb, out Vector3 splitRgb)
    {
        rgb = splitRgb = Vector3.One;

        var ranges = wheel.Index.Ranges;
        var value = Byte(dmx, wheel.Index.Channel.AbsoluteIndex);
        var index = WheelMath.IndexAt<FunctionRange>(ranges, value);

        if (index < 0)
        {
            return false;
        }

        var slot = WheelSlot(ranges[index], value, wheel.Slots.Length, ref position, seconds, out _);

        if (slot == 0 || (uint)(slot - 1) >= (uint)wheel.Slots.Length || wheel.Slots[slot - 1].IsOpen)
        {
            return false;
        }

        var filterSlot = wheel.Slots[slot - 1];

        rgb = filterSlot.Rgb;
        // An unsplit slot fills both outputs with its colour so combining stays correct.
        splitRgb = filterSlot.SplitRgb ?? filterSlot.Rgb;

        return filterSlot.SplitRgb.HasValue;
    }

    /// <summary>The shutter's multiplier on the level: closed is zero, a strobe flashes on the send time, anything else is open.</summary>
    private float Strobe(FixtureProfile profile, ReadOnlySpan<byte> dmx, long sentTicks)
    {
        if (profile.Shutter is not { } channel)
        {
            return 1f;
        }

        var label = Byte(dmx, channel.AbsoluteIndex);

        foreach (var range in profile.ShutterRanges)
        {
            if (label < range.Min || label > range.Max)
            {
                continue;
            }

            if (range.Kind == ShutterKind.Closed)
            {
                return 0f;
            }

            if (range.Kind != ShutterKind.Strobe)
            {
                return 1f;
            }

            // A strobe range marks the fixture animating so the flash keeps being recomputed on
            // later frames.
            _stepEased = true;

            // Where inside its own band the label sits, `0` at the floor and `1` at the top.
            var level = range.Max > range.Min ? (float)(label - range.Min) / (range.Max - range.Min) : 0f;
            // The rate rises from 1 flash a second at the band's floor by `StrobeRateRange` at its
            // top; a one-value band sits at the floor.
            var rate = 1.0 + StrobeRateRange * level;

            // Lit for the first half of each period, dark for the second.
            var period = (long)(TimeSpan.TicksPerSecond / rate);

            // The phase comes from the absolute send time, so fixtures at the same rate flash
            // together. At 2 flashes a second the period is 5,000,000 ticks, lit for the first
            // 2,500,000.
            return sentTicks % period * 2 >= period ? 0f : 1f;
        }

        return 1f;
    }

    private static float ToLinear(float value) =>
        SrgbToLinearLut[(int)(Math.Clamp(value, 0f, 1f) * 255f + 0.5f)];

    private static Vector3 ToLinear(Vector3 rgb) => new(ToLinear(rgb.X), ToLinear(rgb.Y), ToLinear(rgb.Z));

    private static float[] BuildSrgbToLinearLut()
    {
        var lut = new float[256];

        for (var i = 0; i < lut.Length; i += 1)
        {
            var encoded = i / 255.0;
            // The standard sRGB decoding curve: linear below the threshold, a 2.4 power above.
            lut[i] = (float)(encoded <= 0.04045 ? encoded / 12.92 : Math.Pow((encoded + 0.055) / 1.055, 2.4));
        }

        return lut;
    }
}
