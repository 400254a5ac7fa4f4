using System.Runtime.CompilerServices;
using RALBENOR.Audio.Interop;
using Serilog;

namespace RALBENOR.Audio;

/// <summary>
/// Multi Band BEAT tracker with periodicity-based dominant band detection.
///
/// Implements per-band onset detection (one-sided half-wave rectified spectral flux),
/// per-band rhythmic scoring, dynamic dominant band tracking, an adaptive trigger
/// frequency window and PLL-style phase synchronization.
/// </summary>
public sealed partial class BeatDetector : IBeatDetectorOutput
{
    #region Parameters

    /// <summary>Number of frequency bands for per-band onset detection.</summary>
#pragma warning disable IDE1006
    private const int BandCount = 6;
    /// <summary>
    /// Tempo analysis waits until this many frames exist. At 188 frames per second that is 2.0 s,
    /// one full period at 60 BPM counted twice over.
    /// </summary>
    private const int HistorySize = 376;       // 2.0s at 188Hz frame rate (covers min beat period at 60 BPM)
    /// <summary>
    /// Tempo and dominant band are recomputed only on frame counts that are multiples of this. At
    /// 188 frames per second that is 4 times per second.
    /// </summary>
    private const int TempoUpdateInterval = 47; // 0.25s at 188Hz — 4 tempo updates/sec for fast tracking convergence

    // --- AGC / BTrack-inspired parameters ---
    private const double MinBpm = 60.0;        // Slow music (folk, ballads)
    private const double MaxBpm = 200.0;       // Fast music (drum & bass, punk)
    private const double FoldedMinBpm = 80.0;  // Octave fold lower boundary
    private const double FoldedMaxBpm = 160.0; // Octave fold upper boundary

    // --- Onset detection parameters ---
    private const double OnsetThresholdMultiplier = 0.8;  // Onset threshold: median + 0.8 × mean of the local window
    private const int OnsetWindowHalf = 3;  // Half-width of onset threshold window (frames)
    private const double PriorCenterBpm = 120.0;          // Initial tempo prior

    // --- BTrack-style tempo update ---
    private const double TempoBlendAlpha = 0.15;          // BTrack default: blend prior with new estimates

    // --- Causal comb filter (BTrack-inspired) ---
    private const double RhythmScoreSmoothAlpha = 0.1;    // Per-band rhythm score EMA
    /// <summary>
    /// Must stay at least 1, and the lag range derived in the constructor must stay inside
    /// HistorySize.
    /// </summary>
    private const int MaxFilterWidth = 3;                   // Max alternating ± taps per harmonic
    private const int CombHarmonics = 4;                    // Shared across all bands
    private const double RayleighSigma = 23.0;             // σ_R of the Rayleigh period weighting (frames)

    // --- Phase accumulator ---
    private const double PhaseCorrectGain = 0.4;            // BTrack mu: error-scaled correction
    private const double PhaseCorrectWindow = 0.15;          // BTrack r: ±15% window around beat
    private const double OnsetCorrectionThreshold = 1.5;    // BTrack oe threshold for super-threshold detection
    private const double OnsetMeanAlpha = 0.001;             // BTrack super-threshold mean (1/1000 decay)

    // --- Post-transition: Phase 2 Dynamic Bottom-Anchored Exponential Search ---
    private const double CentroidVarianceAlpha = 0.05;      // EMA alpha for centroid variance convergence tracking
    private const double TriggerAlphaExplore = 0.08;        // Exploration phase trigger EMA (~12 frame time constant)
    private const double TriggerAlphaLocked = 0.008;         // Locked phase trigger EMA (~120 frame time constant)
    private const double ConvergenceThreshold = 0.15;       // Coefficient of variation threshold for convergence (15% of centroid)
    private const double CentroidJumpMultiplier = 2.0;      // Centroid jump > 2 × bandwidth triggers BPM re-exploration
    private const double ReExploreConfidenceThreshold = 0.15; // Confidence drop below this triggers re-exploration
    private const double LockedBandwidthTightening = 0.3;   // Tighten attenuation during periodicity-locked phase
    /// <summary>
    /// With the convergence formula below, this variance gives a standard deviation of 100 Hz. For
    /// any centroid up to about 667 Hz that forces convergence to 0 (full exploration).
    /// </summary>
    private const double ReExploreVarianceReset = 10000.0;  // Variance reset value for re-exploration phase (>> any realistic convergence threshold)
#pragma warning restore IDE1006

    #endregion

    #region Bands

    /// <summary>
    /// Edge frequencies (in Hz) for each sub-band.
    /// </summary>
    private static readonly double[] BandLowHz = [20, 60, 150, 500, 2000, 6000];
    private static readonly double[] BandHighHz = [60, 150, 500, 2000, 6000, 12000];

    // Per-band bin boundaries (precomputed from sample rate + FFT size)
    // Fixed 6-band configuration — no boundary stabilization.
    private readonly int[] _bandBinStart = new int[BandCount];
    private readonly int[] _bandBinEnd = new int[BandCount];

    #endregion

    #region Per-Band State

    // Circular history buffer for spectral flux per band
    private readonly double[,] _fluxHistory = new double[BandCount, HistorySize];

    // Circular history of onset detections per band (BTrack-style)
    private readonly bool[,] _onsetHistory = new bool[BandCount, HistorySize];

    // Per-band rhythmic periodicity scores (smoothed comb filter output)
    private readonly double[] _bandPeriodicityScores = new double[BandCount];

    // Smoothed per-band rhythm score for robust max-selection
    private readonly double[] _smoothRhythmScores = new double[BandCount];

    // Previous spectrum magnitudes for flux computation
    // Circular buffer: stores max magnitude per bin over last 3 frames
    // Index [_magHistoryPos] is the current position (oldest), advanced after each frame
    private readonly double[,] _magHistory; // allocated with the actual bin length in ctor
    private int _magHistoryPos;

    #endregion

    #region Shared State

    private int _historyPos;
    private long _frameCount;

    // Beat phase accumulator (BTrack-style predictive PLL)
    private int _bestLag;                 // Best comb filter lag in frames (0 = not yet computed)
    private readonly int _minLag;         // Minimum lag (from MaxBpm)
    private readonly int _maxLag;         // Maximum lag (from MinBpm)
    private double _beatPeriodFrames;     // Current estimated beat period in frames
    private double _outBeatPhase;         // Lock-free volatile output for beatPhase property
    private double _outTempoBpm;          // Lock-free volatile output for tempoBpm property
    private double _outConfidence;        // Lock-free volatile output for confidence property
    private long _outFramesProcessed;     // Lock-free volatile output for framesProcessed property
    private volatile int _outDominantBandIndex;                  // Lock-free volatile output for DominantBandIndex property
    private double _outTriggerFreqLow;   // Live trigger window bottom-anchored lower frequency limit (Hz)
    private readonly double _frameRate;
    private double _outTriggerFreqHigh;  // Live trigger window bottom-anchored upper frequency limit (Hz)
    private readonly int _spectrumSize; // fftSize / 2 + 1
    private readonly double _binResolutionHz; // _sampleRate / _spectrumSize 
    private double _rawConfidence;                              // Raw ACF-derived confidence
    private double _phase;                // Current phase (0–1)

    // Per-band periodicity & dominance
    private readonly double[] _onsetStrengthsA = new double[BandCount];
    private readonly double[] _onsetStrengthsB = new double[BandCount];
    private volatile int _activeOnsetBuffer;   // 0 = A active, 1 = B active
    private int _dominantBandIndex;       // Currently selected dominant band index

    // Phase accumulator onset mean (BTrack super-threshold style)
    private double _onsetMean;
    private double _avgPhaseCorrection;   // Running average of phase error magnitude
    private double _correctionActivity;   // Fraction of frames that receive correction (0-1)
    private double _bestAcfScore;         // Winning ACF score for OACF normalization (fixes circular dependency)


    // Rayleigh beat period weighting — precomputed per lag (BTrack)
    private readonly double[] _rayleighWeight;

    // Composite hypothesis scoring — settled period tracking
    private readonly TempoArbiter _tempoArbiter = new();

    // --- EMA-convergent Phase 2 tracking state ---
    // Bottom-anchored dynamic trigger window state
    private double _triggerCentroid;      // Spectral centroid of dominant band (EMA-converged)
    private double _triggerBandwidth;     // Smoothed spectral bandwidth (EMA-converged)
    private bool _triggerInitialized;     // Whether we've had at least one valid centroid measurement
    private double _centroidVariance;      // EMA variance of centroid deviations (for convergence tracking)
    private int _prevTriggerDominantBand;   // Previous dominant band (band-switch re-exploration trigger)
    private double _triggerConvergence;    // Unified convergence factor [0,1]: alpha blends between Exploration (1.0) and Locked (0.0) AND tightens Bandwidth (1.0)
    private double _outTriggerConvergence; // Lock-free volatile output of _triggerConvergence

    // Per-band peak magnitude history for 3-frame look-back peak detection (flux computation)
    // _magHistoryPos points to the oldest entry in the ring buffer. After each frame's flux
    // computation loop, _magHistoryPos is advanced: (pos + 1) % 3.


    #endregion

    #region Constructor

    public BeatDetector(uint sampleRate, int fftSize, int hopSize)
    {
        // Size of a one-sided real FFT spectrum. Every span passed to ProcessFrame must have at
        // least this many bins.
        _spectrumSize = fftSize / 2 + 1; // 121 bins for 240-point FFT
        _magHistory = new double[3, _spectrumSize];

        // Spectrum frames arrive once per hop, so all lag and period values below are counted in
        // frames, not seconds.
        _frameRate = (double)sampleRate / hopSize;
        double binResolutionHz = (double)sampleRate / fftSize;
        _binResolutionHz = binResolutionHz; // Store for hot-path reuse (matches _spectrumSize store pattern)

        // Precompute per-band bin boundaries using mathematically correct half-open intervals
        for (int b = 0; b < BandCount; b++)
        {
            // Bands are half-open bin ranges [start, end). Neighbouring bands can share a bin
            // after rounding. At 200 Hz per bin, 20–60 Hz maps to [0, 1) and 60–150 Hz also maps
            // to [0, 1).
            _bandBinStart[b] = Math.Max(0, (int)Math.Floor(BandLowHz[b] / binResolutionHz));
            _bandBinEnd[b] = Math.Min(_spectrumSize, (int)Math.Ceiling(BandHighHz[b] / binResolutionHz));

            // Safety guarantee: End must strictly exceed Start to prevent tracking failure
            if (_bandBinEnd[b] <= _bandBinStart[b])
            {
                // Every band keeps at least one bin, so the per-bin loops never run empty and
                // bandLength is never zero.
                _bandBinEnd[b] = _bandBinStart[b] + 1;
            }
        }

        // Precompute lag range from tempo bounds (BTrack: rayparams.startpoint + rayparams.endpoint)
        // MaxBpm (200) → minLag, MinBpm (60) → maxLag (capped at HistorySize / 2)
        _minLag = Math.Max(1, (int)Math.Floor(_frameRate * MinBpm / MaxBpm));
        // MinBpm / MinBpm is 1, so this equals the frame rate: 188 frames at 188 frames per
        // second, which is also exactly HistorySize / 2.
        _maxLag = Math.Min(HistorySize / 2, (int)Math.Ceiling(_frameRate * MinBpm / MinBpm));

        // Precompute Rayleigh period weighting for each lag [minLag..maxLag] (BTrack rayleighWeighting)
        // P(n) = (n / σ_R²) × exp(-n² / (2σ_R²))
        _rayleighWeight = new double[_maxLag + 1];
        double rw2 = RayleighSigma * RayleighSigma;
        for (int n = _minLag; n <= _maxLag; n++)
        {
            // Peaks at n = σ_R (23 frames) and falls off quickly for longer lags.
            _rayleighWeight[n] = n / rw2 * Math.Exp(-(n * n) / (2.0 * rw2));
        }

        // Initial beat period from PriorCenterBpm (BTrack: AGC state = prior center)
        _beatPeriodFrames = (_frameRate * MinBpm) / PriorCenterBpm; // 94 frames at 188 FPS for 120 BPM
    }

    #endregion

    #region Public API

    /// <summary>
    /// Beat phase: 0–1 representing position within current beat cycle (IBeatDetectorOutput).
    /// </summary>
    public double BeatPhase => Volatile.Read(in _outBeatPhase);

    /// <summary>
    /// Detected tempo in BPM (IBeatDetectorOutput).
    /// </summary>
    public double TempoBpm => Volatile.Read(in _outTempoBpm);

    /// <summary>
    /// Detection confidence 0–1 (IBeatDetectorOutput).
    /// </summary>
    public double Confidence => Volatile.Read(in _outConfidence);

    /// <summary>
    /// Total frames processed since construction or Reset (IBeatDetectorOutput).
    /// </summary>
    public long FramesProcessed => Volatile.Read(in _outFramesProcessed);

    /// <summary>
    /// Index of currently selected dominant band (others are muted) (IBeatDetectorOutput).
    /// </summary>
    public int DominantBandIndex => _outDominantBandIndex;

    /// <summary>
    /// Dominant band bottom frequency (Hz) — the LOW edge of the selected frequency range.
    /// Used by downstream scientific evaluator for correlation analysis (IBeatDetectorOutput).
    /// </summary>
    public double DominantBandFreqLow
    {
        get
        {
            int idx = _outDominantBandIndex;
            // The unsigned cast also rejects negative indices with a single comparison.
            if ((uint)idx >= BandCount) return 0;
            return BandLowHz[idx];
        }
    }

    /// <summary>
    /// Dominant band top frequency (Hz) — the HIGH edge of the selected frequency range.
    /// Used by downstream scientific evaluator for correlation analysis (IBeatDetectorOutput).
    /// </summary>
    public double DominantBandFreqHigh
    {
        get
        {
            int idx = _outDominantBandIndex;
            if ((uint)idx >= BandCount) return 0;
            return BandHighHz[idx];
        }
    }

    /// <summary>
    /// Unified trigger convergence factor [0,1] (IBeatDetectorOutput).
    /// 1.0 = stable/locked — adaptive EMA alpha decays, trigger window bottom-anchored bandwidth tightens.
    /// </summary>
    public double TriggerConvergence => Volatile.Read(in _outTriggerConvergence);

    /// <summary>
    /// Live trigger window low-frequency boundary (Hz).
    /// v8: True Bottom-Anchored Adaptive Window — [centroid - bw/2, centroid + bw/2]
    /// with bottom edge clamped to 20.0 Hz. The window tracks the dominant band's
    /// spectral centroid using EMA-converged bandwidth estimates (IBeatDetectorOutput).
    /// </summary>
    public double TriggerFreqLow => Volatile.Read(in _outTriggerFreqLow);

    /// <summary>
    /// Live trigger window high-frequency boundary (Hz).
    /// v8: True Bottom-Anchored Adaptive Window — [centroid - bw/2, centroid + bw/2]
    /// with upper bound clamped to ≤ 12000.0 Hz (IBeatDetectorOutput).
    /// </summary>
    public double TriggerFreqHigh => Volatile.Read(in _outTriggerFreqHigh);

    /// <summary>
    /// Process one spectrum frame (real-time BEAT tracking).
    /// Computes sub-band spectral flux, detects onsets, and once the history is full
    /// runs tempo estimation and dominant-band selection every 47 frames (~0.25s).
    /// </summary>
    /// <param name="spectrum">Magnitude spectrum bins (fftSize / 2 + 1 elements).</param>
    /// <param name="csdSpectrum">Optional cross-spectral density magnitudes; when present they replace the per-band flux.</param>
    public void ProcessFrame(ReadOnlySpan<float> spectrum, ReadOnlySpan<float> csdSpectrum = default)
    {
        // A short frame is dropped without advancing _frameCount, so the history and phase do not
        // move for that frame.
        if (spectrum.Length < _spectrumSize) return;

        // Circular write position into history buffers
        int hPos = (int)(_frameCount % HistorySize);

        // --- 1. Compute per-band one-sided half-wave rectified spectral flux (Bello et al. 2005) ---
        ComputeSubBandFlux(spectrum, csdSpectrum, hPos);

        // --- 1b. OBTAIN BINARY ONSETS AND PUBLISH BUFFERED STRENGTHS ---
        DetectOnsets(hPos);
        // Strengths can only be published after DetectOnsets has written this frame's onset flags.
        PublishOnsetStrengths(hPos);

        // Commit the write position so the 3-frame look-back window advances
        _historyPos = hPos;
        // Everything below sees the incremented count. DetectOnsets adds 1 itself because it runs
        // before this line.
        _frameCount++;

        // --- 4. Tempo estimation and dominant band selection every 47 frames (~0.25s) ---
        if (_frameCount >= HistorySize && _frameCount % TempoUpdateInterval == 0)
        {
            EstimateTempo();
            DetectDominantBand();
        }

        // --- 5. Phase accumulator update ---
        UpdatePhaseAccumulator(hPos);

        // --- 3b. Comb filter window ---
        RefineTriggerWindow(spectrum);

        // Publish dominant band index atomically (after all writes are complete)
        _outDominantBandIndex = _dominantBandIndex;

        // --- 3. Publish lock-free output for property readers ---
        // Tempo from phase accumulator beat period
        double tempoForOutput = _frameRate * 60.0 / _beatPeriodFrames;
        Volatile.Write(ref _outTempoBpm, tempoForOutput);
        Volatile.Write(ref _outConfidence, Math.Clamp(_rawConfidence, 0.0, 1.0));
        Volatile.Write(ref _outFramesProcessed, _frameCount);
    }

    /// <summary>
    /// Reset all internal state (tracking history, comb filter state).
    /// </summary>
    public void Reset()
    {
        // Clear all per-band state
        Array.Clear(_magHistory);
        _magHistoryPos = 0;
        Array.Clear(_fluxHistory);
        Array.Clear(_onsetHistory);
        Array.Clear(_bandPeriodicityScores);
        Array.Clear(_smoothRhythmScores);

        // Phase accumulator state
        _historyPos = 0;
        _frameCount = 0;
        _bestLag = 0;
        // Must match the constructor's initial period so a reset starts again at 120 BPM.
        _beatPeriodFrames = _frameRate * MinBpm / PriorCenterBpm; // 94 frames at 188 FPS for 120 BPM
        _dominantBandIndex = 0;
        _rawConfidence = 0.0;
        _phase = 0;

        // Phase accumulator double-buffer reset
        Array.Clear(_onsetStrengthsA);
        Array.Clear(_onsetStrengthsB);
        _activeOnsetBuffer = 0;

        // Phase accumulator reset
        _onsetMean = 0.0;
        _avgPhaseCorrection = 0.0;
        _correctionActivity = 0.0;
        _bestAcfScore = 0.0;

        // Hypothesis accumulator reset
        _tempoArbiter.Reset();

        // Lock-free output reset
        Volatile.Write(ref _outBeatPhase, 0.0);
        Volatile.Write(ref _outTempoBpm, 0.0);
        Volatile.Write(ref _outConfidence, 0.0);
        Volatile.Write(ref _outFramesProcessed, 0L);
        _outDominantBandIndex = 0;

        // --- Post-transition state reset ---
        _triggerCentroid = 0.0;
        _triggerBandwidth = 0;
        _triggerInitialized = false;
        _centroidVariance = 0.0;
        _prevTriggerDominantBand = 0;
        _triggerConvergence = 0.0;
        Volatile.Write(ref _outTriggerConvergence, 0.0);

        // Initialize live trigger window to the 60–150 Hz band
        Volatile.Write(ref _outTriggerFreqLow, 60.0);
        Volatile.Write(ref _outTriggerFreqHigh, 150.0);
    }

    /// <summary>Copies per-band onset-strength state from the last published frame (double-buffered).</summary>
    public void GetOnsetStrengths(Span<double> output)
    {
        if (output.Length < BandCount) throw new ArgumentException($"Output span must have length >= {BandCount}.", nameof(output));
        // The active buffer is the one PublishOnsetStrengths finished filling before its last
        // flip.
        double[] active = _activeOnsetBuffer == 0 ? _onsetStrengthsA : _onsetStrengthsB;
        for (int i = 0; i < BandCount; i++)
            output[i] = Volatile.Read(in active[i]);
    }

    #endregion

    #region Per-Band Onset Detection (One-Sided Half-Wave Rectified Flux)

    /// <summary>
    /// Compute per-band one-sided half-wave rectified spectral flux (Bello et al. 2005).
    /// For each of the 6 frequency bands: cumulative sum of max(0, H(n) - max(H[n-1], H[n-2], H[n-3])).
    /// Uses a 3-frame look-back window to match the onset refractory period.
    /// When CSD data is available, the band value is the sum of log-scaled CSD magnitudes instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ComputeSubBandFlux(ReadOnlySpan<float> spectrum, ReadOnlySpan<float> csdSpectrum, int hPos)
    {
        // The slot at ringWrite holds the oldest of the three stored frames. It is read as part of
        // the look-back and then overwritten with this frame.
        int ringWrite = _magHistoryPos;
        bool hasCsd = csdSpectrum.Length >= _spectrumSize;
        for (int b = 0; b < BandCount; b++)
        {
            int binStart = _bandBinStart[b];
            int binEnd = _bandBinEnd[b];
            int bandLength = binEnd - binStart;

            // Half-wave rectified log-magnitude flux against the 3-frame look-back peak
            double fluxSum = 0;

            // Rectified difference extraction
            for (int bin = binStart; bin < binEnd; bin++)
            {
                double current = Math.Log(1.0 + spectrum[bin]);
                // Starting at 0 assumes non-negative magnitudes. The first frames compare against
                // zeroed history.
                double refrMax = 0.0;
                for (int ref_ = 0; ref_ < 3; ref_++)
                {
                    // +3 keeps the index non-negative. ref_ 0, 1 and 2 visit all three slots,
                    // newest first.
                    int rPos = (ringWrite - 1 - ref_ + 3) % 3;
                    double prev = _magHistory[rPos, bin];
                    if (prev > refrMax) refrMax = prev;
                }
                double refrLog = Math.Log(1.0 + refrMax);
                double diff = current - refrLog;
                if (diff > 0)
                    fluxSum += diff;
            }
            // Dividing by bin count stops wide high bands from outscoring narrow bass bands just
            // by having more bins.
            if (bandLength > 0) fluxSum /= bandLength;

            double fluxSumW = 0;
            for (int bin = binStart; bin < binEnd; bin++)
            {
                // The weight rises linearly across the band, from 1/bandLength at the first bin to
                // 1 at the last.
                double wt = (double)(bin - binStart + 1) / bandLength;
                double current = wt * Math.Log(1.0 + spectrum[bin]);
                double refrMax = 0.0;
                for (int ref_ = 0; ref_ < 3; ref_++)
                {
                    int rPos = (ringWrite - 1 - ref_ + 3) % 3;
                    double prev = _magHistory[rPos, bin];
                    if (prev > refrMax) refrMax = prev;
                }
                double refrLog = wt * Math.Log(1.0 + refrMax);
                double diff = current - refrLog;
                if (diff > 0)
                    fluxSumW += diff;
            }
            if (bandLength > 0) fluxSumW /= bandLength;


            // Blend unweighted and frequency-weighted flux
            double bandFlux = 0.7 * fluxSum + LockedBandwidthTightening * fluxSumW;

            if (hasCsd)
            {
                // Convert linear CSD magnitudes to log scale to match flux units
                double csdSum = 0;
                for (int bin = binStart; bin < binEnd; bin++)
                    csdSum += Math.Log(1.0 + csdSpectrum[bin]);
                // CSD values are summed without dividing by band length, so they are on a
                // different scale from bandFlux.
                _fluxHistory[b, hPos] = csdSum;
            }
            else
            {
                _fluxHistory[b, hPos] = bandFlux;
            }
        }

        // Store current spectrum into max-history cache for next frame's 3-frame look-back window
        // After this write, advance ring pointer so next frame writes to the oldest slot
        // (which is the one that just fell out of the 3-frame window)
        for (int bin = 0; bin < _spectrumSize; bin++)
        {
            // Raw linear magnitudes are stored. The log is taken when they are read back.
            _magHistory[ringWrite, bin] = spectrum[bin];
        }
        // Advances to the next-oldest slot, which the next frame overwrites.
        _magHistoryPos = (ringWrite + 1) % 3;
    }

    /// <summary>
    /// 3.1 ONSET PEAK EXTRACTION (Bello et al. 2005)
    /// Detects binary onsets per band using adaptive threshold on spectral flux:
    /// threshold(n) = median(flux[n-6..n]) + multiplier × mean(flux[n-6..n])
    /// Also populates _onsetHistory for BTrack phase accumulator.
    /// </summary>
    private void DetectOnsets(int hPos)
    {
        // _frameCount is incremented only after this call, so +1 counts the current frame.
        int validFrames = (int)Math.Min(_frameCount + 1, HistorySize);
        int windowSize = OnsetWindowHalf * 2 + 1;
        Span<double> window = stackalloc double[windowSize]; // causal: n-6..n
        for (int b = 0; b < BandCount; b++)
        {
            double currentFlux = _fluxHistory[b, hPos];
            // Until 7 frames exist, a fixed floor of 0.01 replaces the adaptive threshold.
            if (validFrames < windowSize)
            {
                _onsetHistory[b, hPos] = currentFlux > 0.01;
                continue;
            }

            // Collect window ending at current position with circular wrap
            for (int i = -2 * OnsetWindowHalf; i <= 0; i++)
            {
                // The double modulo keeps negative offsets inside [0, HistorySize).
                int idx = ((hPos + i) % HistorySize + HistorySize) % HistorySize;
                window[i + 2 * OnsetWindowHalf] = _fluxHistory[b, idx];
            }

            // Adaptive threshold = median + multiplier × mean
            double mean = ComputeMean(window);
            double median = ComputeMedian(window);
            // The mean is included, so a window that is all equal values needs flux above 1.8×
            // that value to count as an onset.
            double threshold = median + OnsetThresholdMultiplier * mean;

            _onsetHistory[b, hPos] = currentFlux > threshold;
        }
    }

    /// <summary>
    /// Fold a tempo into the 80–160 BPM range by octave halving/doubling;
    /// the lag is scaled inversely.
    /// </summary>
    /// <summary>
    /// Causal comb filter over the onset history (BTrack-inspired): each lag in [minLag, maxLag]
    /// is scored per band by how often an onset recurs one to CombHarmonics periods earlier
    /// (within ±MaxFilterWidth frames), above what chance gives at that onset density, and
    /// softly Rayleigh-weighted. The winner goes to the tempo arbiter, which decides whether the
    /// beat period moves; the period is then folded into 80–160 BPM and blended in.
    /// </summary>
    private void EstimateTempo()
    {
        double rayleighMax = 0.0;
        for (int n = _minLag; n <= _maxLag; n++)
            rayleighMax = Math.Max(rayleighMax, _rayleighWeight[n]);

        Span<int> onsetCounts = stackalloc int[BandCount];
        for (int b = 0; b < BandCount; b++)
            for (int i = 0; i < HistorySize; i++)
                if (_onsetHistory[b, i]) onsetCounts[b]++;

        double bestScore = 0.0;
        int bestLag = 0;
        Array.Clear(_bandPeriodicityScores);
        for (int lag = _minLag; lag <= _maxLag; lag++)
        {
            double weight = rayleighMax > 0 ? 0.5 + 0.5 * _rayleighWeight[lag] / rayleighMax : 1.0;
            double lagScore = 0.0;
            for (int b = 0; b < BandCount; b++)
            {
                if (onsetCounts[b] == 0) continue;
                int hits = 0, checks = 0;
                for (int i = 0; i < HistorySize; i++)
                {
                    if (!_onsetHistory[b, (_historyPos - i + HistorySize) % HistorySize]) continue;
                    for (int h = 1; h <= CombHarmonics; h++)
                    {
                        int back = i + h * lag;
                        if (back + MaxFilterWidth >= HistorySize) break;
                        checks++;
                        for (int w = -MaxFilterWidth; w <= MaxFilterWidth; w++)
                        {
                            if (_onsetHistory[b, (_historyPos - back - w + 2 * HistorySize) % HistorySize])
                            {
                                hits++;
                                break;
                            }
                        }
                    }
                }
                if (checks == 0) continue;
                double density = (double)onsetCounts[b] / HistorySize;
                double chance = Math.Min(1.0, density * (2 * MaxFilterWidth + 1));
                double bandScore = Math.Max(0.0, (double)hits / checks - chance) * density * weight;
                _bandPeriodicityScores[b] = Math.Max(_bandPeriodicityScores[b], bandScore);
                lagScore += bandScore;
            }
            if (lagScore > bestScore)
            {
                bestScore = lagScore;
                bestLag = lag;
            }
        }

        TempoVerdict verdict = _tempoArbiter.Observe(_bestLag, _bestAcfScore, bestLag, bestScore);
        if (verdict.Action != TempoAction.Hold)
        {
            _bestLag = (int)Math.Round(verdict.PeriodFrames);
            _bestAcfScore = bestScore;
        }
        if (_bestLag > 0)
        {
            var (_, foldedLag) = FoldTempo(_frameRate * 60.0 / _bestLag, _bestLag);
            _beatPeriodFrames = _beatPeriodFrames * (1.0 - TempoBlendAlpha) + foldedLag * TempoBlendAlpha;
        }
        _rawConfidence = ComputeConfidence();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static (double bpm, double lag) FoldTempo(double bpm, double lag)
    {
        // Each halving of BPM doubles the lag so that bpm × lag stays constant. For example, 200
        // BPM at 56 becomes 100 BPM at 112.
        while (bpm > FoldedMaxBpm)
        {
            bpm /= 2.0;
            lag *= 2.0;
        }
        while (bpm < FoldedMinBpm)
        {
            bpm *= 2.0;
            lag /= 2.0;
        }
        return (bpm, lag);
    }

    #endregion

    #region Statistical Helpers (zero-allocation, called per-band)

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double ComputeMean(ReadOnlySpan<double> values)
    {
        double sum = 0.0;
        for (int i = 0; i < values.Length; i++)
            sum += values[i];
        // Divides by zero on an empty span. Callers here always pass 7 values.
        return sum / values.Length;
    }

    /// <summary>
    /// Median via insertion sort on the span (O(n²), n=7 — zero alloc, cache-friendly).
    /// </summary>
    private static double ComputeMedian(ReadOnlySpan<double> values)
    {
        // Sorts a copy so the caller's window stays in time order.
        Span<double> sorted = stackalloc double[values.Length];
        values.CopyTo(sorted);
        // Simple insertion sort over n elements — fast for small fixed window sizes (n=7)
        for (int i = 1; i < sorted.Length; i++)
        {
            double key = sorted[i];
            int j = i - 1;
            while (j >= 0 && sorted[j] > key)
            {
                sorted[j + 1] = sorted[j];
                j--;
            }
            sorted[j + 1] = key;
        }
        // For the odd window size of 7 this is the true middle element, index 3.
        return sorted[sorted.Length / 2];
    }

    #endregion

    #region Double Buffering Light

    /// <summary>
    /// Publish onset strengths into the inactive buffer, then flip the active buffer pointer.
    /// </summary>
    private void PublishOnsetStrengths(int hPos)
    {
        // Writes go to the buffer readers are not using. Only the flip below exposes them.
        double[] target = _activeOnsetBuffer == 0 ? _onsetStrengthsB : _onsetStrengthsA;
        for (int b = 0; b < BandCount; b++)
        {
            // Frames without an onset publish 0 rather than their flux.
            double strength = _onsetHistory[b, hPos] ? _fluxHistory[b, hPos] : 0.0;
            Volatile.Write(ref target[b], strength);
        }
        // Flip buffers — release semantics guarantee writes are visible before pointer swap
        _activeOnsetBuffer = _activeOnsetBuffer == 0 ? 1 : 0;
    }
    #endregion

    #region Dominant Band Detection (Rhythmic Periodicity)

    /// <summary>
    /// Select the dominant band by combining onset density with spectral flux energy.
    /// Dense persistent flux (sustained music) outscores sparse transient spikes.
    /// </summary>
    private void DetectDominantBand()
    {
        // Always HistorySize / 2 = 188 frames, about 1 s at 188 frames per second.
        int validFrames = Math.Min(HistorySize, HistorySize / 2); // ~1.0s at 188 FPS — tighter resolution

        // Oldest frame in window
        int windowStart = (_historyPos - validFrames + HistorySize) % HistorySize;

        // Score each band: onset density × mean spectral flux
        for (int b = 0; b < BandCount; b++)
        {
            int onsetSum = 0;
            double fluxSum = 0.0;
            for (int i = 0; i < validFrames; i++)
            {
                int idx = (windowStart + i) % HistorySize;
                if (_onsetHistory[b, idx]) onsetSum++;
                fluxSum += _fluxHistory[b, idx];
            }
            int bandBinCount2 = _bandBinEnd[b] - _bandBinStart[b];
            // bandBinCount2 is never 0 given the constructor's guarantee, so this normalises by
            // bin count.
            double bandMeanFlux = bandBinCount2 > 0 ? fluxSum / bandBinCount2 : fluxSum;
            // Onset density (0–1) times log flux. A band with no onsets scores 0 whatever its
            // energy.
            double rhythmScore = (double)onsetSum / validFrames
                               * Math.Log(1.0 + bandMeanFlux);
            // With an EMA alpha of 0.1 at 4 updates per second, a band switch takes a few seconds
            // to settle.
            _smoothRhythmScores[b] = _smoothRhythmScores[b] * (1.0 - RhythmScoreSmoothAlpha)
                                   + rhythmScore * RhythmScoreSmoothAlpha;
        }

        // Select dominant band by max smoothed rhythm score
        int newDominant = 0;
        double maxScore = _smoothRhythmScores[0];
        for (int b = 1; b < BandCount; b++)
        {
            if (_smoothRhythmScores[b] > maxScore)
            {
                maxScore = _smoothRhythmScores[b];
                newDominant = b;
            }
        }

        _dominantBandIndex = newDominant;
    }
    #endregion
    #region Phase 2 - EMA-Convergent Trigger Window (Dynamic Bottom-Anchored Exponential Search)

    /// <summary>
    /// Dynamically refine the comb trigger window using a Dynamic Bottom-Anchored Exponential Search.
    /// Self-correcting feedback loop:
    /// <list type="number">
    ///   <item>Compute spectral centroid (EMA-converged)</item>
    ///   <item>Compute spectral bandwidth (EMA-converged)</item>
    ///   <item>Blend EMA alpha between Exploration and Locked Phase based on convergenceFactor</item>
    ///   <item>Force EMA variance reset and BPM re-exploration on genre shift / low confidence</item>
    ///   <item>Anchor window to 20.0 Hz and clamp upper bound to 12000.0 Hz</item>
    /// </list>
    /// </summary>
    private void RefineTriggerWindow(ReadOnlySpan<float> spectrum)
    {
        double binResolutionHz = _binResolutionHz;

        // ====================================================================
        // PHASE 2: DYNAMIC BANDWIDTH TRACKING (feed EMA with per-frame measurements)
        // Skip when no onsets above threshold (steady-state guard)
        // ====================================================================

        // Check if per-band rhythmic periodicity scores are all zero (silence/steady-state guard)
        double maxRhythmicPeriodicity = 0;
        // The scores are summed, not maxed. Since none are negative, the sum is 0 only when every
        // band is 0.
        for (int i = 0; i < BandCount; i++)
            maxRhythmicPeriodicity += _smoothRhythmScores[i];
        if (maxRhythmicPeriodicity < 1e-15)
        {
            // No onsets detected in steady state — freeze EMA convergence
            if (!_triggerInitialized)
            {
                // With no rhythm yet, the window starts at the dominant band's midpoint and full
                // width. For the default band 0 that is 40 Hz, 40 wide.
                _triggerCentroid = (BandLowHz[_dominantBandIndex] + BandHighHz[_dominantBandIndex]) / 2.0;
                _triggerBandwidth = BandHighHz[_dominantBandIndex] - BandLowHz[_dominantBandIndex];
                _triggerInitialized = true;
            }
            return;
        }

        // Determine comb spans: pass rhythmic periodicity score per band to allow comb
        // to sink into a neighbor band if its flux is powerful enough.
        // Anchor trigger bounds precisely to the trackedBandIndex band edges,
        // expanding only if neighboring bands satisfy the threshold condition.
        double circularMaxScore = _smoothRhythmScores[_dominantBandIndex];
        // A neighbour band is merged in once it reaches 30% of the dominant band's score.
        double relaxedComb = circularMaxScore * LockedBandwidthTightening;
        int combStart = _bandBinStart[_dominantBandIndex];
        int combEnd = _bandBinEnd[_dominantBandIndex];

        // Adaptive comb meshing using score relaxation: expand bounds outward into
        // neighbors if their smoothed score satisfies the relaxed threshold.
        if (_dominantBandIndex > 0 && _smoothRhythmScores[_dominantBandIndex - 1] >= relaxedComb)
        {
            combStart = _bandBinStart[_dominantBandIndex - 1];
        }
        // 5 is the last band index, BandCount − 1.
        if (_dominantBandIndex < 5 && _smoothRhythmScores[_dominantBandIndex + 1] >= relaxedComb)
        {
            combEnd = _bandBinEnd[_dominantBandIndex + 1];
        }

        // prevIdx for previous frame (the ring pointer was already advanced past the current frame)
        int prev = (_magHistoryPos + 1) % 3;

        // ====================================================================
        // v6: Spectral Centroid-Driven Trigger Window (Adaptive EMA Convergence)
        // ====================================================================

        // STEP 1: Compute current frame's spectral centroid (EMA-converged)
        double weightedSum = 0;
        double weightSum = 0;

        // Restrict to combStart..combEnd (dominant band edges), avoids polluting centroid with inactive bands
        for (int bin = combStart; bin < combEnd && bin < _spectrumSize; bin++)
        {
            double freqHz = bin * binResolutionHz;
            // Bin 0 is at 0 Hz and would only pull the centroid down.
            if (freqHz < 1.0) continue; // Skip DC

            // Weight by positive log-magnitude increase over the previous frame
            double weight = Math.Log(1.0 + spectrum[bin]);
            double prevMag3 = Math.Log(1.0 + _magHistory[prev, bin]);
            double diff = weight - prevMag3;
            if (diff <= 0) continue;
            weightedSum += diff * freqHz;
            weightSum += diff;
        }

        // Fallback: if no diff data (all prev = 0), compute from current only
        if (weightSum < 1e-15)
        {
            for (int bin = combStart; bin < combEnd && bin < _spectrumSize; bin++)
            {
                double freqHz = bin * binResolutionHz;
                if (freqHz < 1.0) continue;
                double weight = spectrum[bin];
                weightedSum += weight * freqHz;
                weightSum += weight;
            }
        }

        // A silent comb span leaves the window and convergence unchanged for this frame.
        if (weightSum < 1e-15) return;

        double frameCentroid = weightedSum / weightSum;

        // STEP 2: Compute current frame's spectral bandwidth (std dev)
        double bwVariance = 0;
        double bwWeightSum = 0;
        for (int bin = combStart; bin < combEnd && bin < _spectrumSize; bin++)
        {
            double freqHz = bin * binResolutionHz;
            if (freqHz < 1.0) continue;

            // Weight by positive log-diff, otherwise by current magnitude
            double prevMag2 = Math.Log(1.0 + _magHistory[prev, bin]);
            double diff2 = Math.Log(1.0 + spectrum[bin]) - prevMag2;
            // Falling bins use raw linear magnitude, so the two weight kinds are on different
            // scales.
            double weight = diff2 > 0 ? diff2 : spectrum[bin];
            if (weight <= 0) continue;

            double deviation = freqHz - frameCentroid;
            bwVariance += weight * deviation * deviation;
            bwWeightSum += weight;
        }

        double frameBandwidth = bwWeightSum > 1e-15
            ? Math.Sqrt(bwVariance / bwWeightSum) : 20.0;

        // Full width (2σ), bounded to [20 Hz, dominant band width]
        double dominantBandWidth = BandHighHz[_dominantBandIndex] - BandLowHz[_dominantBandIndex];
        // For the 60–150 Hz band the width is capped at 90 Hz. The floor of 20 Hz matches the
        // minimum window span below.
        frameBandwidth = Math.Clamp(frameBandwidth * 2.0, 20.0, dominantBandWidth);

        // STEP 3: EMA convergence of trigger window

        // Force EMA variance reset and re-exploration upon dominant band transition,
        // if centroid deviation exceeds 2x current bandwidth,
        // or if beat confidence drops below 15% (e.g., tempo doubling/tripling).
        bool reexploreGenreShift = false;

        if (_triggerInitialized)
        {
            // Dominant band transition (e.g., hi-hat to kick drums)
            if (_dominantBandIndex != _prevTriggerDominantBand)
            {
                reexploreGenreShift = true;
                _prevTriggerDominantBand = _dominantBandIndex;
            }

            // Layer 1: Extreme centroid jump exceeding current tracked bandwidth
            double centroidDeviation = Math.Abs(frameCentroid - _triggerCentroid);
            // A _triggerBandwidth of 0 disables this check rather than making it fire on every
            // frame.
            if (_triggerBandwidth > 0 && centroidDeviation > CentroidJumpMultiplier * _triggerBandwidth)
            {
                reexploreGenreShift = true;
            }

            // Layer 2: Beat confidence drop (e.g. tempo doubling/tripling detection)
            if (_rawConfidence < ReExploreConfidenceThreshold)
            {
                reexploreGenreShift = true;
            }

            if (reexploreGenreShift)
            {
                // Force EMA variance above convergence threshold to trigger exploration
                _centroidVariance = ReExploreVarianceReset;
            }

            // Update centroid variance convergence tracking
            double dev = frameCentroid - _triggerCentroid;
            _centroidVariance = (1.0 - CentroidVarianceAlpha) * _centroidVariance + CentroidVarianceAlpha * dev * dev;

            // Compute convergence factor: 1 - (stdDev / (centroid * threshold))
            // stdDev = sqrt(variance), normalized by centroid * threshold
            double stdDev = _triggerCentroid > 1.0 ? Math.Sqrt(_centroidVariance) : 0;
            double normalizedStd = _triggerCentroid > 1.0 ? stdDev / _triggerCentroid : 1.0;
            // For example, a centroid of 100 Hz with variance 25 gives std 5, relative std 0.05,
            // and convergence 1 − 0.05/0.15 ≈ 0.67.
            _triggerConvergence = Math.Clamp(1.0 - normalizedStd / ConvergenceThreshold, 0.0, 1.0);

            // Phase-dependent EMA alpha: Exploration (0.08) → Locked (0.008)
            // Convergence factor blends alpha AND tightens bandwidth simultaneously
            double adaptiveAlpha = TriggerAlphaExplore * (1.0 - _triggerConvergence) + TriggerAlphaLocked * _triggerConvergence;
            // When fully locked, the new width measurement is scaled by 0.7 before entering the
            // EMA.
            frameBandwidth *= (1.0 - LockedBandwidthTightening * _triggerConvergence);

            // Exponential moving average update
            _triggerCentroid += adaptiveAlpha * (frameCentroid - _triggerCentroid);
            _triggerBandwidth += adaptiveAlpha * (frameBandwidth - _triggerBandwidth);

            // The published convergence changes only on this branch. The first measurement leaves
            // the old value in place.
            Volatile.Write(ref _outTriggerConvergence, _triggerConvergence);
        }
        else
        {
            // The first measurement is taken as is, with no smoothing.
            _triggerCentroid = frameCentroid;
            _triggerBandwidth = frameBandwidth;
            _triggerInitialized = true;
            _prevTriggerDominantBand = _dominantBandIndex;
            _centroidVariance = ReExploreVarianceReset; // Large initial variance to favor exploration
        }

        // STEP 4: Anchor window to [max(20, centroid - bw/2), min(12000, centroid + bw/2)]
        double halfBandwidth = _triggerBandwidth / 2.0;
        // The low edge never goes below 20 Hz and the high edge never above 12000 Hz. Either clamp
        // can shrink the window asymmetrically.
        double newTriggerFreqLow = Math.Max(20.0, _triggerCentroid - halfBandwidth);
        double newTriggerFreqHigh = Math.Min(12000.0, _triggerCentroid + halfBandwidth);

        // Safety: ensure minimum 20 Hz span (prevents collapse to zero width)
        if (newTriggerFreqHigh - newTriggerFreqLow < 20.0)
        {
            double mid = (newTriggerFreqLow + newTriggerFreqHigh) / 2.0;
            newTriggerFreqLow = mid - 10.0;
            newTriggerFreqHigh = mid + 10.0;
        }

        // Publish at frame boundaries
        Volatile.Write(ref _outTriggerFreqLow, newTriggerFreqLow);
        Volatile.Write(ref _outTriggerFreqHigh, newTriggerFreqHigh);
    }

    #endregion

    #region Phase Accumulator (BTrack-style)

    /// <summary>
    /// 3-component confidence: (1) best ACF correlation score from tempo estimation,
    /// (2) phase alignment reliability and (3) tracker stability.
    /// </summary>
    private double ComputeConfidence()
    {
        // 1. ACF/PVCC RELIABILITY (40%): Peak autocorrelation score (saturates at 0.015)
        double acfComp = Math.Clamp(_bestAcfScore / 0.015, 0.0, 1.0);

        // 2. PHASE ALIGNMENT RELIABILITY (30%): Average phase-correction error magnitude (0=locked, 1=divergent)
        double phaseComp;
        // Below 30% correction activity, the average error is considered too stale to use.
        if (_correctionActivity > 0.3)
        {
            // Reliability from average correction magnitude directly
            phaseComp = Math.Clamp(1.0 - _avgPhaseCorrection * 5.0, 0.0, 1.0);
        }
        else
        {
            // Too little correction activity: neutral reliability
            phaseComp = 0.4;
        }

        // 3. TRACKER STABILITY (30%): Running mean of phase error (0=locked precision, 1=chaotic random error)
        double priorComp = Math.Clamp(1.0 - _avgPhaseCorrection * 3.0, 0.0, 1.0);

        // Weighted aggregate
        double rawConfidence = 0.4 * acfComp + 0.3 * phaseComp + 0.3 * priorComp;


        return Math.Clamp(rawConfidence, 0.0, 1.0);
    }

    /// <summary>
    /// Beat phase (0-1) maps the comb filter result (beat period in frames) to a phase accumulator.
    /// Runs continuously per-frame: phase advances by (1 / beatPeriod) per frame (BTrack accumulator).
    /// New tempo estimates (~0.25s, 4Hz) only update beat period, not phase (Tzanetakis 1999 Section 4.1).
    /// Phase error correction uses BTrack-style super-threshold onset measurement.
    /// BPM drift corrects implicitly: correction slightly exceeds/undercuts one period per beat, tracking BPM offset.
    /// </summary>
    private void UpdatePhaseAccumulator(int hPos)
    {
        // A period under one frame would advance phase by more than a whole beat per frame.
        if (_beatPeriodFrames < 1.0) return;

        // Advance phase by one beat-period fraction per frame
        _phase += 1.0 / _beatPeriodFrames;

        // BTrack css:197 — gate onset energy by per-band rhythmic periodicity so only rhythmic bands drive correction
        double instantOnset = 0;
        bool anyRhythmic = false;
        for (int b = 0; b < BandCount; b++)
        {
            // Use smoothed score to prevent temporary dips from gating out onsets.
            if (_smoothRhythmScores[b] > 0.001)
            {
                anyRhythmic = true;
                break;
            }
        }
        for (int b = 0; b < BandCount; b++)
        {
            // The floor of 0.1 keeps non-dominant bands contributing a little once weighting is
            // on.
            double rw = anyRhythmic ? Math.Max(0.1, _smoothRhythmScores[b]) : 1.0;
            instantOnset += _fluxHistory[b, hPos] * rw;
        }
        // Alpha 0.001 gives a time constant of about 1000 frames, about 5.3 s at 188 frames per
        // second.
        _onsetMean = _onsetMean * (1.0 - OnsetMeanAlpha) + instantOnset * OnsetMeanAlpha;
        // The ratio to the long-run mean makes the 1.5 threshold independent of level. It is 0
        // until the mean builds up.
        double oestrength = _onsetMean > 1e-10 ? instantOnset / _onsetMean : 0.0;

        // BTrack-style dead zone: abs(phase - round(phase))
        double phaseFract = _phase % 1.0;
        // The window is ±0.15 beat around the expected beat at phase 0. The 0.85 bound mirrors
        // PhaseCorrectWindow.
        bool phaseCloseToBeat = phaseFract < PhaseCorrectWindow || phaseFract > 0.85;

        if (oestrength > OnsetCorrectionThreshold && phaseCloseToBeat)
        {
            // Pulls phase toward the nearest whole beat: early fractions go negative, late ones go
            // positive.
            double phaseError = phaseFract <= 0.5 ? -phaseFract : 1.0 - phaseFract;

            // Error-scaled correction (BTrack mu=0.4, beatPeriod-bounded R)
            double maxCorr = 2.0 / _beatPeriodFrames;
            double correction = Math.Clamp(phaseError * PhaseCorrectGain, -maxCorr, maxCorr);
            _phase += correction;

            // Running average of phase error magnitude (0=locked, larger=divergence)
            double ratioError = Math.Abs(phaseError);
            _avgPhaseCorrection = _avgPhaseCorrection * 0.95 + ratioError * 0.05;
            // The EMA pulls toward 1 on correcting frames and decays by 0.5% per frame otherwise.
            _correctionActivity = _correctionActivity * 0.95 + 0.05;
        }
        else
        {
            // NO-DATA DECAY: No correction signal available — confidence should naturally
            // decline when onset is below threshold, rather than reflecting stale data.
            _correctionActivity *= 0.995;  // Faster decay when tracker can't see beats
        }

        // Wrap phase into [0, 1) to prevent unbounded growth
        if (_phase >= 1.0)
        {
            // Floor removes whole beats even if the corrections pushed phase more than one beat
            // ahead.
            _phase -= Math.Floor(_phase);
        }

        // Phase is already below 1 here, apart from a negative value after a backwards correction
        // near 0.
        Volatile.Write(ref _outBeatPhase, _phase % 1.0);
    }

    #endregion
}
