/*
 * Declares P/Invoke bindings to the RalbenorAudio native library for device enumeration, loopback
 * capture, FFT spectra, band extraction, device-change notification and dB conversion. Native
 * contexts come back as nint handles through out parameters and are passed back to the matching
 * read, spectrum, close or destroy call. The two managed helpers probe the library and report a
 * missing library without throwing.
 */
using System.Runtime.InteropServices;

namespace RALBENOR.Audio.Interop;

public static partial class RalbenorAudioInterop
{
    /// <summary>
    /// Every import in this class binds to this one library name, which the runtime resolves
    /// through its native library probing.
    /// </summary>
    private const string LibName = "RalbenorAudio";

    /// <summary>
    /// Explicit int values that must stay aligned with the native numbering, since reordering them
    /// would change what each value means.
    /// </summary>
    public enum RalbenorAudioDeviceChangeKind : int
    {
        DevicesChanged = 0,
        DefaultInputChanged = 1,
        DefaultOutputChanged = 2,
    }

    /// <summary>
    /// Native code fills up to maxDevices entries of the caller-allocated array, and [Out] copies
    /// them back, so the array must hold at least maxDevices entries.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_get_devices")]
    public static partial int ralbenor_audio_get_devices(
        [Out] RalbenorAudioDeviceInfo[] devices,
        int maxDevices);

    /// <summary>
    /// On success outCtx holds a native capture handle; pair it with ralbenor_audio_close.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_open_loopback")]
    public static partial int ralbenor_audio_open_loopback(uint sampleRate, out nint outCtx);

    /// <summary>
    /// The caller allocates buffer, and [Out] copies it back after the call, so it must be large
    /// enough for maxFrames.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_read")]
    public static partial int ralbenor_audio_read(nint ctx, [Out] float[] buffer, int maxFrames);

    /// <summary>
    /// The FFT context returned here feeds both spectrum functions below; release it with
    /// ralbenor_fft_destroy.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_fft_create")]
    public static partial int ralbenor_fft_create(int fftSize, out nint outCtx);

    [LibraryImport(LibName, EntryPoint = "ralbenor_fft_power_spectrum")]
    public static partial int ralbenor_fft_power_spectrum(
        nint ctx,
        [In] float[] samples,
        [Out] float[] spectrumOut);

    [LibraryImport(LibName, EntryPoint = "ralbenor_fft_complex_spectral_diff")]
    public static partial int ralbenor_fft_complex_spectral_diff(
        nint ctx,
        [In] float[] samples,
        [Out] float[] csdOut);

    /// <summary>
    /// Reduces the spectrum to one value per band, each band given as a low/high Hz pair;
    /// sampleRate is what maps bins to Hz.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_fft_extract_bands")]
    public static partial int ralbenor_fft_extract_bands(
        [In] float[] spectrum,
        int spectrumSize,
        uint sampleRate,
        float subHzLo,
        float subHzHi,
        float lowHzLo,
        float lowHzHi,
        float midHzLo,
        float midHzHi,
        float hiHzLo,
        float hiHzHi,
        out float outSub,
        out float outLow,
        out float outMid,
        out float outHi);

    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_close")]
    public static partial void ralbenor_audio_close(nint ctx);

    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_get_sample_rate")]
    public static partial uint ralbenor_audio_get_sample_rate(nint ctx);

    /// <summary>
    /// callback is a raw function pointer, so whatever backs it must stay alive until
    /// ralbenor_audio_remove_device_change_listener runs.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_set_device_change_listener")]
    public static partial int ralbenor_audio_set_device_change_listener(
        nint callback,
        nint userData);

    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_remove_device_change_listener")]
    public static partial void ralbenor_audio_remove_device_change_listener();

    [LibraryImport(LibName, EntryPoint = "ralbenor_fft_destroy")]
    public static partial void ralbenor_fft_destroy(nint ctx);

    [LibraryImport(LibName, EntryPoint = "ralbenor_linear_to_db")]
    public static partial float ralbenor_linear_to_db(float linear);

    public static string? GetVersionString()
    {
        try
        {
            // Yields null both when the native call throws, for example because the library is
            // missing, and when it returns a null pointer.
            return Marshal.PtrToStringUTF8(ralbenor_audio_version());
        }
        catch
        {
            return null;
        }
    }

    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_version",
        StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint ralbenor_audio_version();

    public static bool IsLibraryAvailable()
    {
        try
        {
            // Try a safe read-only call that doesn't allocate resources
            _ = ralbenor_audio_get_device_count();
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    [LibraryImport(LibName, EntryPoint = "ralbenor_audio_get_device_count")]
    public static partial int ralbenor_audio_get_device_count();
}
