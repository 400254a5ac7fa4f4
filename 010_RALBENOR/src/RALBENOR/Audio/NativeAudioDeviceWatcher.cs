/*
 * Bridges native audio device change notifications to a managed handler. Start stores the watcher
 * in a static slot and registers a static unmanaged callback, which forwards each change kind to
 * whichever watcher holds that slot. Stop unregisters only if this watcher still holds the slot,
 * so stopping an older watcher after a newer one has started leaves the newer registration in
 * place.
 */
using System.Runtime.InteropServices;
using RALBENOR.Audio.Interop;
using Serilog;

namespace RALBENOR.Audio;

/// <summary>
/// Watches for audio output device changes via native callback.
/// Only one listener can be active at a time.
/// </summary>
internal sealed class NativeAudioDeviceWatcher : IDisposable
{
    private static volatile NativeAudioDeviceWatcher? s_instance;
    private static readonly object s_lock = new();

    private readonly Action<RalbenorAudioInterop.RalbenorAudioDeviceChangeKind> _handler;
    private bool _started;

    public NativeAudioDeviceWatcher(Action<RalbenorAudioInterop.RalbenorAudioDeviceChangeKind> handler)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    /// <summary>
    /// Registers the native listener for this instance; a watcher started later replaces it.
    /// </summary>
    public unsafe void Start()
    {
        lock (s_lock)
        {
            if (_started) return;
            // Set before registering, so a callback that arrives during registration already finds
            // this watcher. It is cleared again if the native side refuses.
            s_instance = this;
            delegate* unmanaged[Cdecl]<int, nint, void> callback = &OnNativeDeviceChange;
            int rc = RalbenorAudioInterop.ralbenor_audio_set_device_change_listener((nint)callback, 0);
            if (rc != RalbenorAudioInterop.RALBENOR_SUCCESS)
            {
                s_instance = null;
                Log.Warning("[NativeAudioDeviceWatcher] native listener refused ({Rc})", rc);
                return;
            }
            _started = true;
        }
    }

    public void Stop()
    {
        lock (s_lock)
        {
            if (!_started) return;
            // A watcher replaced by a later Start only clears its own flag here.
            if (ReferenceEquals(s_instance, this))
            {
                RalbenorAudioInterop.ralbenor_audio_remove_device_change_listener();
                s_instance = null;
            }
            _started = false;
        }
    }

    public void Dispose() => Stop();

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static void OnNativeDeviceChange(int kind, nint userData)
    {
        // Exceptions must not escape an UnmanagedCallersOnly method into native code, so handler
        // failures are logged instead.
        try
        {
            s_instance?._handler((RalbenorAudioInterop.RalbenorAudioDeviceChangeKind)kind);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[NativeAudioDeviceWatcher] handler threw");
        }
    }
}
