using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace RALBENOR.Utils.Diagnostics;

/// <summary>
/// One capture run. Collects events and frame samples until <see cref="End"/> is invoked,
/// at which point it stops accepting data and writes <c>trace.json</c>.
/// While in flight, <see cref="RecordEvent"/> and <see cref="RecordFrame"/>
/// are thread-safe lock-based appends.
/// </summary>
public sealed class TraceSession : IDisposable
{
    private readonly object _lock = new();
    private readonly Stopwatch _stopwatch;
    private readonly double[] _sampleTimes;
    private readonly List<TraceEvent> _events = new();
    private readonly List<FrameSample> _frames = new();
    private int _nextSampleIndex;
    private bool _ended;

    public string SessionDir { get; }
    public DateTime StartedAt { get; }
    public string Trigger { get; }
    public TimeSpan Duration { get; }
    public IReadOnlyDictionary<string, object?> StartMetadata { get; }

    /// <summary>Ms since session start, from a monotonic clock. Safe to call any time.</summary>
    public double ElapsedMs => _stopwatch.Elapsed.TotalMilliseconds;

    /// <summary>
    /// Reports expiry only; nothing here ends the session when Duration passes.
    /// </summary>
    public bool IsExpired => _stopwatch.Elapsed >= Duration;

    /// <returns>True when the caller should snapshot-and-record a frame this tick.</returns>
    public bool ShouldSampleNow()
    {
        lock (_lock)
        {
            if (_ended) return false;
            if (_nextSampleIndex >= _sampleTimes.Length) return false;
            // Sampling becomes due once elapsed time reaches the next scheduled offset, and it
            // stops once every entry in _sampleTimes has been used.
            return ElapsedMs >= _sampleTimes[_nextSampleIndex];
        }
    }

    /// <summary>
    /// Index the caller should use for on-disk frame filenames (canvas PNGs, matrix PNGs)
    /// and the <c>frame.json</c> entry. Incremented only on a successful <see cref="RecordFrame"/>
    /// call; peeking via this getter does not advance the counter.
    /// </summary>
    public int NextSampleIndex
    {
        get { lock (_lock) { return _nextSampleIndex; } }
    }

    internal TraceSession(string sessionDir, string trigger, TimeSpan duration, double[] sampleTimes, IReadOnlyDictionary<string, object?> startMetadata)
    {
        SessionDir = sessionDir;
        Trigger = trigger;
        Duration = duration;
        _sampleTimes = sampleTimes;
        StartMetadata = startMetadata;
        // Local time, written to trace.json as an ISO 8601 round-trip string.
        StartedAt = DateTime.Now;
        _stopwatch = Stopwatch.StartNew();
        // Creates the folder up front so frame PNGs can be written without a check each time.
        Directory.CreateDirectory(sessionDir);
    }

    /// <summary>Record an event. Safe from any thread.</summary>
    public void RecordEvent(string tag, object? data = null)
    {
        if (tag is null) return;
        string? serialized = null;
        if (data is not null)
        {
            // Serialization runs outside the lock so a slow or failing payload does not hold up
            // other threads.
            try { serialized = JsonSerializer.Serialize(data); }
            catch { serialized = data.ToString(); }
        }
        lock (_lock)
        {
            // Checked under the lock so no event can be added after End has copied the lists.
            if (_ended) return;
            _events.Add(new TraceEvent { TMs = ElapsedMs, Tag = tag, Data = serialized });
        }
    }

    /// <summary>
    /// Commit one tick's worth of canvases + LED matrix. Canvas and LED matrix images
    /// are encoded as PNG and written into the session directory.
    /// </summary>
    public void RecordFrame(
        IReadOnlyList<CanvasSnapshot> canvases,
        ReadOnlySpan<RALBENOR.Data.Models.LedMapping.LedPixelData> ledPixels,
        int ledCount,
        ReadOnlySpan<ushort> mergedR = default,
        ReadOnlySpan<ushort> mergedG = default,
        ReadOnlySpan<ushort> mergedB = default,
        ReadOnlySpan<bool> mergedHasContributions = default)
    {
        int idx;
        double tMs;
        lock (_lock)
        {
            // The index and time are claimed under the lock, then the PNG work runs unlocked, so
            // concurrent calls get distinct file names.
            if (_ended) return;
            idx = _nextSampleIndex;
            _nextSampleIndex++;
            tMs = ElapsedMs;
        }

        var sample = new FrameSample { TMs = tMs };

        for (int i = 0; i < canvases.Count; i++)
        {
            var snap = canvases[i];
            string? rel = null;
            // A snapshot whose buffer size does not match its dimensions is still recorded, but
            // with no file.
            if (snap.Rgba8 is not null && snap.Width > 0 && snap.Height > 0
                && snap.Rgba8.Length == snap.Width * snap.Height * 4)
            {
                try
                {
                    rel = $"canvas-{idx:D3}-{i}.png";
                    string abs = Path.Combine(SessionDir, rel);
                    byte[] png = PngEncoder.Encode(snap.Rgba8, snap.Width, snap.Height);
                    File.WriteAllBytes(abs, png);
                }
                catch { rel = null; }
            }
            sample.Canvases.Add(new CanvasSampleRecord
            {
                Id = snap.Id,
                Name = snap.Name,
                Alpha = snap.Alpha,
                CanvasFile = rel,
                Width = snap.Width,
                Height = snap.Height,
            });
        }

        if (ledCount > 0)
        {
            try
            {
                string rel = $"led-matrix-{idx:D3}.png";
                string abs = Path.Combine(SessionDir, rel);
                byte[] png = LedMatrixRenderer.Encode(ledPixels, ledCount, mergedR, mergedG, mergedB, mergedHasContributions);
                File.WriteAllBytes(abs, png);
                sample.LedMatrixFile = rel;
            }
            catch { }
        }

        // Frames are appended in completion order, which can differ from index order when calls
        // overlap.
        lock (_lock) _frames.Add(sample);
    }

    /// <summary>Flip into "writing" mode & serialize synchronously.</summary>
    public void End()
    {
        lock (_lock)
        {
            // Makes End idempotent, so Dispose after End does nothing more.
            if (_ended) return;
            _ended = true;
        }
        try
        {
            TraceEvent[] events;
            FrameSample[] frames;
            lock (_lock)
            {
                events = _events.ToArray();
                frames = _frames.ToArray();
            }

            var envelope = new
            {
                Trigger,
                StartedAt = StartedAt.ToString("o"),
                DurationMs = Duration.TotalMilliseconds,
                ActualMs = ElapsedMs,
                Metadata = StartMetadata,
                events,
                frames,
            };

            string json = JsonSerializer.Serialize(envelope, new JsonSerializerOptions
            {
                WriteIndented = true,
            });
            File.WriteAllText(Path.Combine(SessionDir, "trace.json"), json);
        }
        catch (Exception ex)
        {
            ClaudeDebugLog.Write("[ClaudeFrameTrace] End failed: " + ex.Message);
        }

        // Runs even when writing the trace failed.
        ClaudeFrameTrace.TrimRetainedSessions(this);
    }

    public void Dispose() => End();
}
