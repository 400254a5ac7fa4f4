using RALBENOR.Audio.Interop;
using ReactiveUI;

namespace RALBENOR.Audio;

/// <summary>
/// Audio engine using the native ralbenor_audio library.
/// Captures audio, computes the FFT power spectrum natively,
/// and updates per-trigger levels and reactive level properties.
/// </summary>
public sealed class NativeAudioEngine : ReactiveObject, IAudioLevelSource, IDisposable
{
    private const int FftSize = 8192;
    /// <summary>
    /// SpectrumSize is FftSize / 2 + 1 bins, from DC to Nyquist, so 8192 gives 4097 bins. Each bin
    /// spans sampleRate / FftSize Hz, about 5.86 Hz at 48000.
    /// </summary>
    private const int SpectrumSize = FftSize / 2 + 1;
    /// <summary>
    /// The 1024 here is only a starting value. Open replaces it with a value derived from the
    /// sample rate, and it must stay below FftSize or the slide in ProcessLoop would copy a
    /// negative length.
    /// </summary>
    private int _hopSize = 1024;  // FFT hop size in samples
    private const double TargetFftFps = 47.0;  // Target FFT frames per second
    private const int ReadBufferSize = 4096;

    private readonly AudioConfig _config;
    private readonly float[] _readBuffer = new float[ReadBufferSize];
    private readonly float[] _signalBuffer = new float[FftSize];
    private readonly float[] _spectrum = new float[SpectrumSize];
    private readonly float[] _csdSpectrum = new float[SpectrumSize];
    
    private nint _audioCtx;
    private nint _fftCtx;
    private uint _actualSampleRate = 48000;
    
    private Thread? _processThread;
    private volatile bool _running;
    
    // Fill position in the sliding signal buffer
    private int _signalFillPos;
    
    // Simple history ring buffer for 4-frame smoothing (no allocations)
    private const int SmoothingSize = 4;  // Match original RALBENOR: 4 history frames
    /// <summary>
    /// This counter is never wrapped. Readers take it modulo SmoothingSize for the slot to write,
    /// and clamp it to SmoothingSize for the count of valid history frames.
    /// </summary>
    private int _historyPos;
    
    // Per-trigger history for smoothing and peak capture
    private readonly Dictionary<int, double[]> _triggerHistory = new();
    
    // Per-trigger previous energy for spectral flux (beat detection)
    private readonly Dictionary<int, double> _triggerPrevEnergy = new();
    
    // Per-trigger peak flux for normalization (adaptive gain like spectrum view)
    private readonly Dictionary<int, double> _triggerFluxPeak = new();
    
    // Per-trigger previous spectrum for half-wave rectified spectral flux (beat triggers)
    private readonly Dictionary<int, float[]> _triggerPrevSpectrum = new();
    
    // Per-trigger beat envelope for exponential decay
    private readonly Dictionary<int, double> _triggerFluxEnvelope = new();
    
    // Decay rate for beat envelope, applied once per FFT frame (~47 fps)
    private const double BeatEnvelopeRelease = 0.85;

    // Beat detector for BPM estimation and beat phase
    private BeatDetector? _beatDetector;
    
    private double _audioSub;
    private double _audioLow;
    private double _audioMid;
    private double _audioHi;
    
    // Per-trigger levels dictionary (guarded by _triggerLevelsLock)
    private readonly Dictionary<int, double> _triggerLevels = new();
    private readonly object _triggerLevelsLock = new();
    
    // Double-buffered spectrum snapshot for VUMeter rendering (lock-free read)
    private readonly float[] _spectrumSnapshotA = new float[SpectrumSize];
    private readonly float[] _spectrumSnapshotB = new float[SpectrumSize];
    /// <summary>
    /// The writer only ever fills the snapshot that is not published, then flips this index. A
    /// reader therefore gets a buffer that is not being written at that moment, though the next
    /// publish can overwrite it.
    /// </summary>
    private volatile int _activeSnapshotIndex;  // 0 = A is active (being read), 1 = B is active
    
    // Number of processed FFT frames
    private int _fftLogCounter;
    
    public NativeAudioEngine(AudioConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }
    
    /// <summary>
    /// Gets list of available audio input devices.
    /// </summary>
    public static IReadOnlyList<RalbenorAudioDeviceInfo> GetDevices()
    {
        int count = RalbenorAudioInterop.ralbenor_audio_get_device_count();
        if (count <= 0) return Array.Empty<RalbenorAudioDeviceInfo>();
        
        var devices = new RalbenorAudioDeviceInfo[count];
        int actual = RalbenorAudioInterop.ralbenor_audio_get_devices(devices, count);
        if (actual <= 0) return Array.Empty<RalbenorAudioDeviceInfo>();
        
        if (actual < count)
        {
            Array.Resize(ref devices, actual);
        }
        
        return devices;
    }
    
    /// <summary>
    /// Opens an audio capture device.
    /// </summary>
    public bool Open(string deviceId, uint sampleRate = 48000)
    {
        if (_audioCtx != IntPtr.Zero)
        {
            Serilog.Log.Warning("[NativeAudioEngine] Already open, close first");
            return false;
        }

        // Open audio device via native interop
        int result;
        // "__loopback__" is an in-band device id. It selects capture of the system's playback
        // instead of a named input device.
        if (deviceId == "__loopback__")
        {
            result = RalbenorAudioInterop.ralbenor_audio_open_loopback(sampleRate, out _audioCtx);
        }
        else
        {
            result = RalbenorAudioInterop.ralbenor_audio_open(deviceId, sampleRate, out _audioCtx);
        }
        if (result != 0)
        {
            Serilog.Log.Error("[NativeAudioEngine] Failed to open device {DeviceId}: error {Error}", deviceId, result);
            _audioCtx = IntPtr.Zero;
            return false;
        }
        
        // The device may not run at the requested rate. Every frequency-to-bin mapping and the hop
        // size use this reported rate, and the requested rate is kept only when the native call
        // reports 0.
        _actualSampleRate = RalbenorAudioInterop.ralbenor_audio_get_sample_rate(_audioCtx);
        if (_actualSampleRate == 0)
        {
            _actualSampleRate = sampleRate;
        }
        
        // Set hop size for ~47 FFT frames/sec (matches original RALBENOR behavior)
        _hopSize = Math.Max(1, (int)Math.Round(_actualSampleRate / TargetFftFps));
        // The hop must be below FftSize or the buffer slide would copy a negative length. For
        // example, 48000 / 47.0 rounds to 1021 samples, which gives about 47.01 FFT frames per
        // second.
        if (_hopSize >= FftSize) _hopSize = 1024; // Safety fallback
        var actualFftFps = _actualSampleRate / (double)_hopSize;
        
        // Create FFT context
        result = RalbenorAudioInterop.ralbenor_fft_create(FftSize, out _fftCtx);
        if (result != 0)
        {
            Serilog.Log.Error("[NativeAudioEngine] Failed to create FFT context: error {Error}", result);
            // The audio context was already opened, so it is closed here and Open returns false.
            // This leaves the engine able to be opened again.
            RalbenorAudioInterop.ralbenor_audio_close(_audioCtx);
            _audioCtx = IntPtr.Zero;
            return false;
        }

        // Initialize beat detector for BPM estimation
        _beatDetector = new BeatDetector(_actualSampleRate, FftSize, _hopSize);

        _signalFillPos = 0;
        // _running must be true before the thread starts, or ProcessLoop would exit on its first
        // check.
        _running = true;

        // Start processing thread
        _processThread = new Thread(ProcessLoop)
        {
            Name = "NativeAudioEngine",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal
        };
        _processThread.Start();

        Serilog.Log.Information("[NativeAudioEngine] Opened device: {DeviceId}", deviceId);
        return true;
    }
    
    private void ProcessLoop()
    {
        long totalSamplesRead = 0;
        int iterations = 0;
        int ffts = 0;
        int zeroReads = 0;
        
        while (_running)
        {
            try
            {
                // Read samples from audio device
                int read = RalbenorAudioInterop.ralbenor_audio_read(_audioCtx, _readBuffer, ReadBufferSize);
                iterations++;

                // A zero or negative read means no data or an error. The loop sleeps 1 ms so it
                // does not spin a core while waiting.
                if (read <= 0)
                {
                    zeroReads++;
                    Thread.Sleep(1);
                    continue;
                }
                
                totalSamplesRead += read;
                
                // Accumulate samples
                for (int i = 0; i < read && _running; i++)
                {
                    _signalBuffer[_signalFillPos++] = _readBuffer[i];
                    
                    // Process FFT when buffer is full
                    if (_signalFillPos >= FftSize)
                    {
                        ffts++;
                        try
                        {
                            ProcessFftFrame();
                        }
                        catch (Exception)
                        {
                            // Skip a failed frame and keep capturing
                        }
                        
                        // Slide buffer for next hop (overlap for continuous analysis)
                        Buffer.BlockCopy(_signalBuffer, _hopSize * sizeof(float),
                                        _signalBuffer, 0, (FftSize - _hopSize) * sizeof(float));
                        // After each FFT the newest FftSize - hop samples are kept. The next frame
                        // fires after one more hop, so consecutive frames overlap, for example
                        // 8192 - 1021 = 7171 shared samples.
                        _signalFillPos = FftSize - _hopSize;
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[NativeAudioEngine] Process loop error");
                Thread.Sleep(10);
            }
        }
    }

    private void ProcessFftFrame()
    {
        // Compute power spectrum natively
        int result = RalbenorAudioInterop.ralbenor_fft_power_spectrum(_fftCtx, _signalBuffer, _spectrum);
        if (result != RalbenorAudioInterop.RALBENOR_SUCCESS)
        {
            return;
        }

        // Publish spectrum snapshot for VUMeter (double-buffered, lock-free read)
        PublishSpectrumSnapshot();

        // Compute complex spectral difference for beat detection (must be before amplitude-only processing)
        result = RalbenorAudioInterop.ralbenor_fft_complex_spectral_diff(_fftCtx, _signalBuffer, _csdSpectrum);
        if (result != RalbenorAudioInterop.RALBENOR_SUCCESS)
        {
            // If CSD fails, fall back to amplitude-only processing
            _beatDetector?.ProcessFrame(_spectrum, ReadOnlySpan<float>.Empty);
        }
        else
        {
            // Pass CSD spectrum for onset detection
            _beatDetector?.ProcessFrame(_spectrum, _csdSpectrum.AsSpan());
        }

        // Compute trigger levels
        var triggers = _config.Triggers;
        // Bin width in Hz. For example, 48000 / 8192 ≈ 5.86 Hz, so a 60–120 Hz band maps to bins
        // 10..21 exclusive (floor 10.24, ceiling 20.48).
        double freqPerBin = _actualSampleRate / (double)FftSize;
        int histIdx = _historyPos % SmoothingSize;

        for (int t = 0; t < triggers.Count; t++)
        {
            var trigger = triggers[t];

            // An index of -1 marks the tempo-synced beat flash. Its history is keyed under -1 like
            // any other trigger.
            if (trigger.Index == -1)
            {
                // Beat trigger - short flash at the start of each beat period
                double rawLevel = 0;
                if (_beatDetector != null && _beatDetector.Confidence > 0.1)
                {
                    double beatPhase = _beatDetector.BeatPhase;
                    // Level falls from 1 to 0 over the first third of the beat phase
                    rawLevel = Math.Max(0, 1.0 - beatPhase * 3.0);  // Fast decay for visual impact
                    
                    // Gain maps 0..100 to a multiplier of 2.0..0.0 through (100 - Gain) * 0.02.
                    // Gain 50 gives 1.0, and gain 100 silences the trigger.
                    float gain = (100 - trigger.Gain) * 0.02f;
                    rawLevel = Math.Clamp(rawLevel * gain, 0.0, 1.0);
                }

                // Store in history for smoothing (must match original RALBENOR: store per trigger index)
                if (!_triggerHistory.TryGetValue(trigger.Index, out var histBeat))
                {
                    histBeat = new double[SmoothingSize];
                    _triggerHistory[trigger.Index] = histBeat;
                }
                histBeat[histIdx] = rawLevel;
            }
            else
            {
                // Frequency trigger - compute from FFT bins
                int fftCount = _spectrum.Length;
                int from = (int)Math.Floor(trigger.FreqFrom / freqPerBin);
                int to = (int)Math.Ceiling(trigger.FreqTo / freqPerBin);

                // These clamps keep at least one bin and stay inside the spectrum. A band whose
                // bounds fall in the same bin still reads one bin.
                if (to <= from) to = from + 1;
                if (to > fftCount) to = fftCount;
                if (from < 0) from = 0;

                double rawLevel;

                if (trigger.Mode == TriggerMode.Beat)
                {
                    // Function Trig Beat: half-wave rectified spectral flux.
                    // Take the largest positive magnitude increment across the bins in this frame's
                    // hop — silence / steady notes give 0, onsets give a spike.
                    int binCount = to - from;
                    // The stored spectrum is replaced whenever the band grows. On that frame it is
                    // all zeros, so the first flux equals the raw magnitudes.
                    if (!_triggerPrevSpectrum.TryGetValue(trigger.Index, out var prevSpec) || prevSpec.Length < binCount)
                    {
                        prevSpec = new float[binCount];
                        _triggerPrevSpectrum[trigger.Index] = prevSpec;
                    }

                    double flux = 0.0;
                    for (int i = from; i < to; i++)
                    {
                        int fi = i - from;
                        float delta = MathF.Max(0.0f, _spectrum[i] - prevSpec[fi]);
                        prevSpec[fi] = _spectrum[i];
                        if (delta > flux) flux = delta;  // MAX per band
                    }

                    // Track peak flux for adaptive normalization (slow decay)
                    double fluxPeak = _triggerFluxPeak.GetValueOrDefault(trigger.Index, 0.001);
                    // The peak decays by 0.2% per frame, so it halves after about 346 frames
                    // (about 7 s at 47 fps). It is raised at once by any larger flux.
                    fluxPeak = Math.Max(fluxPeak * 0.998, flux);
                    _triggerFluxPeak[trigger.Index] = fluxPeak;

                    // Normalize flux by peak (0-1 range)
                    double normalizedFlux = fluxPeak > 1e-10 ? flux / fluxPeak : 0;

                    // Beat envelope: instant attack to normalizedFlux, exponential decay via BeatEnvelopeRelease
                    double envelope = _triggerFluxEnvelope.GetValueOrDefault(trigger.Index, 0.0);
                    // The envelope attacks instantly and releases at 0.85 per frame. A full hit
                    // falls to about 0.2 after 10 frames (about 0.2 s).
                    double newEnvelope = normalizedFlux > envelope ? normalizedFlux : envelope * BeatEnvelopeRelease;
                    _triggerFluxEnvelope[trigger.Index] = newEnvelope;

                    // Apply gain
                    float gain = (100 - trigger.Gain) * 0.02f;
                    rawLevel = Math.Clamp(newEnvelope * gain, 0.0, 1.0);
                }
                else
                {
                    // Function Trig: max amplitude with gain applied
                    float maxVal = 0;
                    for (int i = from; i < to; i++)
                    {
                        if (_spectrum[i] > maxVal) maxVal = _spectrum[i];
                    }
                    // Apply gain: (100 - gain) * 0.02
                    // Gain 50 = 1.0 (no change), gain 100 = 0.0 (silent)
                    double gainedLevel = (100 - trigger.Gain) * 0.02f * maxVal;

                    // Convert to dB scale if logarithmic mode
                    if (_config.IsLogarithmic && gainedLevel > 1e-10f)
                    {
                        // Convert to dB: 10*log10(gainedLevel),
                        // then normalize from dB range [-60dB, 0dB] to [0, 1]
                        var dB = 10.0 * Math.Log10(gainedLevel);
                        // This maps −60..0 dB linearly onto 0..1. For example, gainedLevel 0.001
                        // is −30 dB, which gives 0.5. Levels at or below 1e-10 skip the log and
                        // take the linear path.
                        rawLevel = Math.Clamp((dB - (-60.0)) / (0.0 - (-60.0)), 0.0, 1.0);
                    }
                    else
                    {
                        rawLevel = Math.Clamp(gainedLevel, 0.0, 1.0);
                    }
                }

                // Store in history for smoothing
                if (!_triggerHistory.TryGetValue(trigger.Index, out var hist))
                {
                    hist = new double[SmoothingSize];
                    _triggerHistory[trigger.Index] = hist;
                }
                hist[histIdx] = rawLevel;
            }
        }

        _historyPos++;

        // Compute smoothed levels (simple average, no allocations in hot path)
        int validHistory = Math.Min(_historyPos, SmoothingSize);

        lock (_triggerLevelsLock)
        {
            // The level map is rebuilt from history every frame, so readers under the lock never
            // see a half-updated set.
            _triggerLevels.Clear();
            
            foreach (var entry in _triggerHistory)
            {
                var hist = entry.Value;

                // Beat triggers: return the current beat envelope (not averaged history)
                if (FindTriggerByIndex(triggers, entry.Key)?.Mode == TriggerMode.Beat)
                {
                    _triggerLevels[entry.Key] = hist[histIdx];
                    continue;
                }
                
                double sum = 0;
                for (int h = 0; h < validHistory; h++)
                {
                    sum += hist[h];
                }
                // Until four frames have run, only the filled slots are averaged. The first frame
                // uses validHistory 1, never 0.
                _triggerLevels[entry.Key] = sum / validHistory;
            }
        }

        // Also update legacy properties for compatibility
        AudioSub = GetTriggerLevelInternal(0);
        AudioLow = GetTriggerLevelInternal(1);
        AudioMid = GetTriggerLevelInternal(2);
        AudioHi = GetTriggerLevelInternal(3);
        
        _fftLogCounter++;
    }
    
    /// <summary>
    /// Publish spectrum snapshot using double-buffer (lock-free read).
    /// Writes the buffer that is not currently published, then swaps.
    /// </summary>
    private void PublishSpectrumSnapshot()
    {
        // Write to the inactive buffer (the one VUMeter is NOT reading)
        var writeBuffer = _activeSnapshotIndex == 0 ? _spectrumSnapshotB : _spectrumSnapshotA;
        // Only the inactive buffer is written, and the index flips after the copy. The published
        // buffer is therefore complete at the moment it is exposed.
        Buffer.BlockCopy(_spectrum, 0, writeBuffer, 0, SpectrumSize * sizeof(float));
        
        // Swap active buffer for next render
        _activeSnapshotIndex = _activeSnapshotIndex == 0 ? 1 : 0;
    }
    
    private static AudioTrigger? FindTriggerByIndex(IList<AudioTrigger> triggers, int index)
    {
        for (int i = 0; i < triggers.Count; i++)
        {
            if (triggers[i].Index == index)
                return triggers[i];
        }
        return null;
    }
    
    private double GetTriggerLevelInternal(int triggerIndex)
    {
        lock (_triggerLevelsLock)
        {
            return _triggerLevels.TryGetValue(triggerIndex, out var value) ? value : 0.0;
        }
    }
    
    /// <summary>
    /// Closes the audio device and releases resources.
    /// </summary>
    public void Close()
    {
        _running = false;
        // Waiting up to 2 s lets the loop finish its current read before the native contexts it
        // uses are destroyed.
        _processThread?.Join(TimeSpan.FromSeconds(2));
        _processThread = null;

        // Clear beat detector
        _beatDetector = null;

        // The FFT context is freed before the audio context, and each handle is zeroed so Close
        // can be called again.
        if (_fftCtx != IntPtr.Zero)
        {
            RalbenorAudioInterop.ralbenor_fft_destroy(_fftCtx);
            _fftCtx = IntPtr.Zero;
        }

        if (_audioCtx != IntPtr.Zero)
        {
            RalbenorAudioInterop.ralbenor_audio_close(_audioCtx);
            _audioCtx = IntPtr.Zero;
        }

        // Clear triggers
        AudioSub = 0.0;
        AudioLow = 0.0;
        AudioMid = 0.0;
        AudioHi = 0.0;

        lock (_triggerLevelsLock)
        {
            _triggerLevels.Clear();
        }

        _triggerHistory.Clear();
        _triggerPrevEnergy.Clear();
        _triggerFluxPeak.Clear();
        _triggerPrevSpectrum.Clear();
        _triggerFluxEnvelope.Clear();

        Serilog.Log.Information("[NativeAudioEngine] Closed");
    }
    
    // IAudioLevelSource implementation
    
    public double AudioSub
    {
        get => _audioSub;
        private set => this.RaiseAndSetIfChanged(ref _audioSub, value);
    }
    
    public double AudioLow
    {
        get => _audioLow;
        private set => this.RaiseAndSetIfChanged(ref _audioLow, value);
    }
    
    public double AudioMid
    {
        get => _audioMid;
        private set => this.RaiseAndSetIfChanged(ref _audioMid, value);
    }
    
    public double AudioHi
    {
        get => _audioHi;
        private set => this.RaiseAndSetIfChanged(ref _audioHi, value);
    }
    
    /// <summary>
    /// IsActive is false after Close, because _running is cleared before the contexts are released.
    /// </summary>
    public bool IsActive => _audioCtx != IntPtr.Zero && _running;

    /// <summary>
    /// Beat detection output for synchronized waveform visualization.
    /// </summary>
    public IBeatDetectorOutput? BeatDetection => _beatDetector;
    
    /// <summary>
    /// Gets the smoothed, gain-normalized level for a specific trigger index.
    /// </summary>
    public double GetTriggerLevel(int triggerIndex)
    {
        lock (_triggerLevelsLock)
        {
            return _triggerLevels.TryGetValue(triggerIndex, out var value) ? value : 0.0;
        }
    }
    
    /// <summary>
    /// Gets the current spectrum snapshot for VUMeter rendering (non-allocating).
    /// Returns the active snapshot buffer from the double-buffer pair.
    /// VUMeter should read this every frame for smooth, real-time spectrum display.
    /// </summary>
    public ReadOnlyMemory<float>? GetSpectrumSnapshot()
    {
        // This returns null while closed. The returned memory points at a live buffer that later
        // frames overwrite, so callers should copy it if they need it stable.
        if (!IsActive) return null;
        // Return the active buffer (lock-free, single volatile read)
        return new ReadOnlyMemory<float>(_activeSnapshotIndex == 0 ? _spectrumSnapshotA : _spectrumSnapshotB);
    }
    
    public void Dispose()
    {
        if (!_disposed)
        {
            Close();
            _disposed = true;
        }
    }
    private bool _disposed;
}
