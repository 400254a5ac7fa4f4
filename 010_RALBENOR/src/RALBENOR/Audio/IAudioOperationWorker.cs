/*
 * Disposable worker that takes requests to enumerate devices, open a named device, or close the
 * active one.
 */
using RALBENOR.Audio.Interop;

namespace RALBENOR.Audio;

internal interface IAudioOperationWorker : IDisposable
{
    void RequestEnumerate();

    void RequestOpen(RalbenorAudioDeviceInfo device, string displayName);

    void RequestCloseActive();
}
