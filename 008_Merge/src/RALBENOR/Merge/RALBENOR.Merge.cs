/*
 * Declares the shared terms of a DMX merge engine: numeric priorities for contributor kinds,
 * contributor states, blend modes, and the IMergeEngine contract. That contract groups its methods
 * around a frame: BeginFrame, single, batch and fallback contributions, and EndFrame, alongside
 * snapshot and universe-buffer reads and per-channel and per-source controls.
 */
using System;

namespace RALBENOR.Merge;

public static class ContributorPriority
{
    public const int Programmer = 200;
    public const int Oscillator = 100;
    public const int Midi = 80;
    public const int DmxInput = 85;
    public const int Vst = 50;
    public const int Scene = 30;
    public const int LedMapping = 150;
    public const int Audio = 10;
    public const int FaderBase = 0;
    public const int LiveAutomationOverlay = 199;
    /// <summary>
    /// Fallback sits one above int.MinValue, below every other priority here, while
    /// LiveAutomationOverlay at 199 sits just under Programmer at 200.
    /// </summary>
    public const int Fallback = int.MinValue + 1;
}

public enum ContributorState
{
    Unregistered,
    Initializing,
    Ready,
    Transitioning,
    Error,
    /// <summary>
    /// Active takes Ready's value, so the members after it continue counting from there: Idle
    /// equals Transitioning and NotInitialized equals Error.
    /// </summary>
    Active = Ready,
    Idle,
    NotInitialized
}

public enum BlendMode
{
    Htp,
    Ltp,
    Add,
    Average,
    Priority,
    /// <summary>
    /// These aliases reuse existing values and add no new modes: HTP and Max equal Htp, LTP and
    /// LatestTouchWins equal Ltp, and Override equals Priority.
    /// </summary>
    LTP = Ltp,
    HTP = Htp,
    Max = Htp,
    LatestTouchWins = Ltp,
    Override = Priority
}

public interface IMergeEngine
{
    int UniverseCount { get; }
    int FrameNumber { get; }
    void BeginFrame();
    void Contribute(in Contribution contribution);
    void ContributeBatch(ReadOnlySpan<Contribution> contributions);
    void ContributeFallbackBatch(ReadOnlySpan<Contribution> contributions);
    void SetChannelLocked(int dmxAddress, bool locked);
    void SetSourceMuted(SourceType source, bool muted);
    bool IsSourceMuted(SourceType source);
    void EndFrame();
    IOutputSnapshot GetSnapshot();
    ISourceSnapshot GetSourceSnapshot();
    ReadOnlySpan<byte> GetUniverseBuffer(int universeId);
    void SetUniverseCount(int universeCount);
}
