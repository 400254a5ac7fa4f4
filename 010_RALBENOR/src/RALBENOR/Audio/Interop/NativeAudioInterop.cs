using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace RALBENOR.Audio.Interop;

/// <summary>
/// P/Invoke declarations for native audio interop library.
/// Mirrors the interface in native/ralbenor_audio.h
/// </summary>
public static partial class RalbenorAudioInterop
{
    #region Constants

    /// <summary>
    /// Native calls return 0 on success and negative codes for failure.
    /// </summary>
    public const int RALBENOR_SUCCESS = 0;
    public const int RALBENOR_ERROR_FAILED = -1;
    public const int RALBENOR_ERROR_NO_MEMORY = -2;
    public const int RALBENOR_ERROR_INVALID_ARG = -3;
    public const int RALBENOR_ERROR_NO_DEVICE = -4;

    public const uint RALBENOR_DEFAULT_SAMPLE_RATE = 48000;
    public const int RALBENOR_DEFAULT_HOP_SIZE = 1024;

    #endregion

    #region Device Enumeration

    /// <summary>
    /// Gets the number of available audio input devices.
    /// </summary>
    /// <returns>Device count, or -1 on error.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_get_device_count")]
    public static partial int ralbenor_audio_get_device_count();

    /// <summary>
    /// Gets information about all available audio input devices.
    /// </summary>
    /// <param name="devices">Array to receive device information.</param>
    /// <param name="maxCount">Maximum number of devices to return.</param>
    /// <returns>Actual number of devices returned, or negative error code.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_get_devices")]
    public static partial int ralbenor_audio_get_devices([Out] RalbenorAudioDeviceInfo[] devices, int maxCount);

    #endregion

    #region Device Management

    /// <summary>
    /// Opens an audio capture device.
    /// </summary>
    /// <param name="deviceId">Device ID string, or null for default device.</param>
    /// <param name="sampleRate">Desired sample rate: 0 = device default.</param>
    /// <param name="ctx">Receives a handle to the audio context.</param>
    /// <returns>0 on success, negative error code on failure.</returns>
    // LibraryImport marshals managed data with UTF-16; the native API expects UTF-8.
    public static unsafe int ralbenor_audio_open(string? deviceId, uint sampleRate, out nint ctx)
    {
        // A null or empty id sends a null pointer, which the native side treats as the default
        // device. The empty string is never passed as "".
        int byteCount = deviceId is null ? 0 : Encoding.UTF8.GetByteCount(deviceId);
        // The pooled array may be longer than requested and is never returned to the pool here.
        // The terminator is written right after the encoded bytes, so the extra length is ignored.
        var buffer = byteCount == 0 ? null : ArrayPool<byte>.Shared.Rent(byteCount + 1);

        fixed (byte* pBuffer = buffer)
        {
            if (buffer is not null)
            {
                int written = Encoding.UTF8.GetBytes(deviceId!, buffer);
                // The string needs an explicit NUL, because the rented array's remaining contents
                // are undefined.
                pBuffer[written] = 0;
            }
            // The pointer is only valid inside this fixed block, so the native open must not keep
            // it after returning.
            return ralbenor_audio_open(pBuffer, sampleRate, out ctx);
        }
    }

    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_open_loopback")]
    public static partial int ralbenor_audio_open_loopback(uint sampleRate, out nint ctx);

    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_is_loopback")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool ralbenor_audio_is_loopback(nint ctx);

    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_open")]
    private static unsafe partial int ralbenor_audio_open(byte* deviceId, uint sampleRate, out nint ctx);

    /// <summary>
    /// Closes an audio capture device and releases all resources.
    /// </summary>
    /// <param name="ctx">Audio context handle.</param>
    /// <returns>0 on success, negative error code on failure.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_close")]
    public static partial int ralbenor_audio_close(nint ctx);

    /// <summary>
    /// Gets the actual sample rate being used.
    /// </summary>
    /// <param name="ctx">Audio context handle.</param>
    /// <returns>Actual sample rate, or 0 on error.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_get_sample_rate")]
    public static partial uint ralbenor_audio_get_sample_rate(nint ctx);

    /// <summary>
    /// Gets the number of channels.
    /// </summary>
    /// <param name="ctx">Audio context handle.</param>
    /// <returns>Number of channels, or 0 on error.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_get_channels")]
    public static partial ushort ralbenor_audio_get_channels(nint ctx);

    #endregion

    #region Audio Capture

    /// <summary>
    /// Starts audio capture.
    /// </summary>
    /// <param name="ctx">Audio context handle.</param>
    /// <returns>0 on success, negative error code on failure.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_start")]
    public static partial int ralbenor_audio_start(nint ctx);

    /// <summary>
    /// Stops audio capture.
    /// </summary>
    /// <param name="ctx">Audio context handle.</param>
    /// <returns>0 on success, negative error code on failure.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_stop")]
    public static partial int ralbenor_audio_stop(nint ctx);

    /// <summary>
    /// Reads available audio samples into the buffer.
    /// </summary>
    /// <param name="ctx">Audio context handle.</param>
    /// <param name="buffer">Output buffer for samples.</param>
    /// <param name="sampleCount">Maximum number of samples to read.</param>
    /// <returns>Number of samples actually read, or negative error code.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_audio_read")]
    public static partial int ralbenor_audio_read(nint ctx, float[] buffer, int sampleCount);

    #endregion

    #region FFT

    /// <summary>
    /// Creates an FFT analysis context.
    /// </summary>
    /// <param name="fftSize">FFT size (must be power of 2, typically 8192).</param>
    /// <param name="fft">Receives an FFT handle.</param>
    /// <returns>0 on success, negative error code on failure.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_fft_create")]
    public static partial int ralbenor_fft_create(int fftSize, out nint fft);

    /// <summary>
    /// Destroys an FFT analysis context.
    /// </summary>
    /// <param name="fft">FFT handle.</param>
    /// <returns>0 on success, negative error code on failure.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_fft_destroy")]
    public static partial int ralbenor_fft_destroy(nint fft);

    /// <summary>
    /// Gets the FFT size.
    /// </summary>
    /// <param name="fft">FFT handle.</param>
    /// <returns>FFT size, or 0 on error.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_fft_get_size")]
    public static partial int ralbenor_fft_get_size(nint fft);

    /// <summary>
    /// Computes the power spectrum of the input signal.
    /// </summary>
    /// <param name="fft">FFT handle.</param>
    /// <param name="signal">Input time-domain signal (fft_size samples).</param>
    /// <param name="spectrum">Output power spectrum (fft_size/2 + 1 elements).</param>
    /// <returns>0 on success, negative error code on failure.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_fft_power_spectrum")]
    public static partial int ralbenor_fft_power_spectrum(nint fft, [In] float[] signal, [Out] float[] spectrum);

    /// <summary>
    /// Computes the spectral difference for beat detection onset detection.
    /// </summary>
    /// <param name="fft">FFT handle.</param>
    /// <param name="signal">Input time-domain signal.</param>
    /// <param name="csd">Output spectral difference (fft_size/2 + 1 elements).</param>
    /// <returns>0 on success, negative error code on failure.</returns>
    [LibraryImport("ralbenor_audio", EntryPoint = "ralbenor_fft_complex_spectral_diff")]
    public static partial int ralbenor_fft_complex_spectral_diff(nint fft, [In] float[] signal, [Out] float[] csd);

    #endregion
}

/// <summary>
/// Information about an audio input device.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct RalbenorAudioDeviceInfo
{
    private const int NameMaxLength = 256;

    private fixed byte _name[NameMaxLength];

    private fixed byte _id[NameMaxLength];

    public uint SampleRate;
    public unsafe ushort Channels;
    /// <summary>
    /// The flag is a single byte rather than a bool, so the layout stays one byte wide as in the
    /// native struct.
    /// </summary>
    public byte IsLoopbackRaw;

    public bool IsLoopback => IsLoopbackRaw != 0;

    public string Name
    {
        get
        {
            fixed (byte* ptr = _name)
            {
                // The scan stops at 256 bytes if there is no NUL, so a full buffer without a
                // terminator still decodes instead of reading past the field.
                int len = 0;
                while (len < NameMaxLength && ptr[len] != 0) len++;
                return Encoding.UTF8.GetString(ptr, len);
            }
        }
    }

    public string Id
    {
        get
        {
            fixed (byte* ptr = _id)
            {
                int len = 0;
                while (len < NameMaxLength && ptr[len] != 0) len++;
                return Encoding.UTF8.GetString(ptr, len);
            }
        }
    }
}

/// <summary>
/// Safe handle for managing audio context lifetime.
/// </summary>
public sealed class RalbenorAudioHandle : SafeHandle
{
    public RalbenorAudioHandle() : base(IntPtr.Zero, ownsHandle: true) { }

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        // The native return code is ignored. Release reports success so the handle is never
        // retried.
        RalbenorAudioInterop.ralbenor_audio_close(handle);
        return true;
    }
}

/// <summary>
/// Safe handle for managing FFT context lifetime.
/// </summary>
public sealed class RalbenorFftHandle : SafeHandle
{
    public RalbenorFftHandle() : base(IntPtr.Zero, ownsHandle: true) { }

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        RalbenorAudioInterop.ralbenor_fft_destroy(handle);
        return true;
    }
}
