/*
 * Builds a standalone show from incoming universe packets. Add buffers one universe at a time and
 * commits a frame once every configured universe has arrived, or earlier when a universe repeats.
 * A committed frame first waits for the optional trigger, then becomes a timed scene unless it
 * shares a frame slot with the previous scene or matches it exactly. Recording stops on Stop, when
 * the trigger drops, at the maximum duration or at memory capacity, and Finish then turns the
 * scenes into a prepared show. One lock guards all state, and Changed is raised outside it.
 */
using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed class DinPixieShowRecorder
{
    private readonly DinPixieRecordSettings settings;
    private readonly int universes;
    private readonly ushort frameChannels;
    private readonly int sceneBytes;
    /// <summary>
    /// Working buffer for each universe, reused for every frame and copied only when a scene is
    /// committed.
    /// </summary>
    private readonly byte[][] frame;
    private readonly object gate = new();
    /// <summary>
    /// Each scene keeps the elapsed milliseconds at which it starts, measured from the first
    /// recorded frame.
    /// </summary>
    private readonly List<(uint Milliseconds, byte[][] Frame)> scenes = [];
    /// <summary>
    /// Bit mask of the universes received for the pending frame, where bit 0 is the start universe.
    /// </summary>
    private int receivedUniverses;
    /// <summary>
    /// Arrival time of the pending frame's first universe, set for every frame whether or not the
    /// trigger is met.
    /// </summary>
    private DateTimeOffset triggerMetAtUtc;
    private DateTimeOffset recordingStartedAtUtc;
    private DinPixieRecordState state;
    private DinPixieRecordEnd end;
    private uint finalMilliseconds;

    public DinPixieShowRecorder(DinPixieRecordSettings settings)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        ArgumentOutOfRangeException.ThrowIfLessThan(settings.Channels, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(settings.Channels, 166);
        ArgumentOutOfRangeException.ThrowIfLessThan(settings.FramesPerSecond, 1);

        if (settings.Trigger is { } trigger)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(trigger.Channel, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(trigger.Channel, settings.FrameChannels);
        }

        universes = settings.Universes;
        frameChannels = (ushort)(settings.FrameChannels + 1);
        sceneBytes = settings.SceneBytes;
        frame = new byte[universes][];
        for (int index = 0; index < universes; index++)
            frame[index] = new byte[settings.FrameChannels];
    }

    public event EventHandler? Changed;

    public DinPixieRecordProgress Progress
    {
        get
        {
            lock (gate)
            {
                // While stopped, the duration is the clamped final time; before that, it is the
                // start time of the latest scene.
                return new(state, end, scenes.Count, state == DinPixieRecordState.Stopped ? finalMilliseconds : (scenes.Count == 0 ? 0 : scenes[^1].Milliseconds), Bytes(scenes.Count), DinPixieRecordSettings.CapacityBytes);
            }
        }
    }

    public void Add(ushort universe, ReadOnlySpan<byte> channels, DateTimeOffset receivedAtUtc)
    {
        bool changed;
        lock (gate)
        {
            int index = universe - settings.StartUniverse;
            if (state == DinPixieRecordState.Stopped || index < 0 || index >= universes)
                return;

            changed = false;
            // When a universe arrives twice before the frame is complete, the pending frame is
            // closed first, so missing universes keep their previous data.
            int bit = 1 << index;
            if ((receivedUniverses & bit) != 0)
                changed |= CommitFrame();

            // Committing may have stopped the recording, in which case this packet is dropped.
            if (state != DinPixieRecordState.Stopped)
            {
                if (receivedUniverses == 0)
                    triggerMetAtUtc = receivedAtUtc;

                byte[] destination = frame[index];
                // Short packets are zero-padded and long ones are truncated to the universe's
                // channel count.
                int length = Math.Min(channels.Length, settings.ChannelsIn(index));
                channels[..length].CopyTo(destination);
                destination.AsSpan(length).Clear();
                receivedUniverses |= bit;
                // Example: with three universes the full mask is 0b111 = 7.
                if (receivedUniverses == (1 << universes) - 1)
                    changed |= CommitFrame();
            }
        }

        // Handlers run after the lock is released.
        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Stop(DateTimeOffset at)
    {
        lock (gate)
        {
            if (state == DinPixieRecordState.Stopped)
                return;

            // Stopping while still waiting for the trigger records a zero duration.
            Finish(DinPixieRecordEnd.Manual, state == DinPixieRecordState.Recording ? Elapsed(at) : 0);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public DinPixieV2ShowPreparation? Finish(string name, byte loopDelay, ushort loopCount)
    {
        ArgumentNullException.ThrowIfNull(name);
        List<DinPixieShowScene> result;
        lock (gate)
        {
            if (state != DinPixieRecordState.Stopped)
                throw new InvalidOperationException("Stop the recording before finishing it.");

            // Returns null when nothing was recorded or the final time is under one frame, e.g. 30
            // ms at 25 fps is frame 0.
            if (scenes.Count == 0 || Frames(finalMilliseconds) < 1)
                return null;

            result = new(scenes.Count);
            for (int index = 0; index < scenes.Count; index++)
            {
                // Each scene stores its end time, which is the next scene's start or the final
                // time: starts of 0 and 40 with a final time of 100 give 40 and 100.
                uint next = index + 1 < scenes.Count ? scenes[index + 1].Milliseconds : finalMilliseconds;
                ReadOnlyMemory<byte>[] channels = new ReadOnlyMemory<byte>[universes];
                for (int universe = 0; universe < universes; universe++)
                    channels[universe] = scenes[index].Frame[universe];
                result.Add(new(next, channels));
            }
        }

        return DinPixieV2ShowDevice.Prepare(new DinPixieShowHeader(name, (uint)result.Count, frameChannels, null, repeat: false, loopDelay, loopCount), result);
    }

    private bool CommitFrame()
    {
        // Clearing the mask first means the next Add starts a new frame with a new timestamp, even
        // when this frame is discarded.
        receivedUniverses = 0;
        if (state == DinPixieRecordState.Ready)
        {
            // Frames are dropped until the trigger is met.
            if (!Triggered())
                return false;

            state = DinPixieRecordState.Recording;
            // The first recorded frame defines time zero, so its scene is at 0 ms.
            recordingStartedAtUtc = triggerMetAtUtc;
        }
        else if (settings.Trigger is not null && !Triggered())
        {
            // Once recording, a frame whose trigger channel falls below the minimum ends the
            // recording with the trigger reason.
            Finish(DinPixieRecordEnd.Trigger, Elapsed(triggerMetAtUtc));
            return true;
        }

        uint milliseconds = Elapsed(triggerMetAtUtc);
        if (scenes.Count > 0)
        {
            // Only one scene is kept per frame slot: at 25 fps, frames at 10 ms and 30 ms both
            // floor to slot 0, so the second is dropped.
            long frames = Frames(milliseconds);
            if (frames <= Frames(scenes[^1].Milliseconds))
                return false;

            // An unchanged frame is not stored, so the previous scene simply lasts longer.
            if (Same(scenes[^1].Frame))
                return false;
        }

        if (milliseconds > DinPixieRecordSettings.MaximumDurationMilliseconds)
        {
            Finish(DinPixieRecordEnd.Duration, DinPixieRecordSettings.MaximumDurationMilliseconds);
            return true;
        }

        // If one more scene would exceed capacity, recording stops without it.
        if (Bytes(scenes.Count + 1) > DinPixieRecordSettings.CapacityBytes)
        {
            Finish(DinPixieRecordEnd.Memory, milliseconds);
            return true;
        }

        // The frame is cloned so that later packets overwriting the working buffers cannot alter
        // stored scenes.
        byte[][] committed = new byte[universes][];
        for (int index = 0; index < universes; index++)
            committed[index] = (byte[])frame[index].Clone();
        scenes.Add((milliseconds, committed));
        return true;
    }

    private void Finish(DinPixieRecordEnd ending, uint endingMilliseconds)
    {
        state = DinPixieRecordState.Stopped;
        end = ending;
        uint last = scenes.Count == 0 ? 0u : scenes[^1].Milliseconds;
        // The final time is never earlier than the last scene and never longer than the maximum
        // duration.
        finalMilliseconds = Math.Min(Math.Max(endingMilliseconds, last), DinPixieRecordSettings.MaximumDurationMilliseconds);
    }

    private bool Triggered()
    {
        if (settings.Trigger is not { } trigger)
            return true;

        // The trigger channel is one-based and is read from the start universe only.
        return frame[0][trigger.Channel - 1] >= trigger.Minimum;
    }

    private bool Same(byte[][] previous)
    {
        for (int index = 0; index < universes; index++)
        {
            if (!previous[index].AsSpan().SequenceEqual(frame[index]))
                return false;
        }

        return true;
    }

    private uint Elapsed(DateTimeOffset at)
    {
        // Negative intervals become 0, and very large ones saturate at uint.MaxValue.
        double milliseconds = Math.Max(0, (at - recordingStartedAtUtc).TotalMilliseconds);
        uint measured = milliseconds >= uint.MaxValue ? uint.MaxValue : (uint)milliseconds;
        // Never returning less than the last scene's time keeps scene times non-decreasing.
        uint last = scenes.Count == 0 ? 0u : scenes[^1].Milliseconds;
        return Math.Max(measured, last);
    }

    /// <summary>
    /// The result is floored, so 1000 ms at 25 fps gives 25.
    /// </summary>
    private long Frames(uint milliseconds) => (long)milliseconds * settings.FramesPerSecond / 1000;

    /// <summary>
    /// A fixed 34 bytes plus sceneBytes per scene, rounded by PadToWord.
    /// </summary>
    private long Bytes(int count) => DinPixieShowCodec.PadToWord(34 + count * sceneBytes);
}
