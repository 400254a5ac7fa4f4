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


    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_is_loopback")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool ralbenor_audio_is_loopback(nint ctx);

    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_open")]
    private static unsafe partial int ralbenor_audio_open(byte* deviceId, uint sampleRate, out nint ctx);



    /// <summary>
    /// Gets the number of channels.
    /// </summary>
    /// <param name="ctx">Audio context handle.</param>
    /// <returns>Number of channels, or 0 on error.</returns>
    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_get_channels")]
    public static partial ushort ralbenor_audio_get_channels(nint ctx);

    #endregion

    #region Audio Capture

    /// <summary>
    /// Starts audio capture.
    /// </summary>
    /// <param name="ctx">Audio context handle.</param>
    /// <returns>0 on success, negative error code on failure.</returns>
    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_start")]
    public static partial int ralbenor_audio_start(nint ctx);

    /// <summary>
    /// Stops audio capture.
    /// </summary>
    /// <param name="ctx">Audio context handle.</param>
    /// <returns>0 on success, negative error code on failure.</returns>
    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_stop")]
    public static partial int ralbenor_audio_stop(nint ctx);


    #endregion

    #region FFT



    /// <summary>
    /// Gets the FFT size.
    /// </summary>
    /// <param name="fft">FFT handle.</param>
    /// <returns>FFT size, or 0 on error.</returns>
    [LibraryImport(LibName, EntryPoint = "ralbenor_fft_get_size")]
    public static partial int ralbenor_fft_get_size(nint fft);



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
