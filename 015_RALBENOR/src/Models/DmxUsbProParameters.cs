/*
 * Holds the break, mark-after-break and packet refresh rate settings as reactive properties, with
 * the refresh rate starting at 40. It owns a disposable group that is released on disposal.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace RALBENOR.Models;

public sealed partial class DmxUsbProParameters : ReactiveObject, IDisposable
{
    private bool _disposed;
    [Reactive]
    private int _breakTime;

    [Reactive]
    private int _markAfterBreak;

    [Reactive]
    private int _packetRefreshRate = 40;
    private CompositeDisposable Disposables => _disposables;

    private readonly CompositeDisposable _disposables = [];

    /// <summary>
    /// The _disposed flag makes repeat calls do nothing, and the disposables group is released only
    /// when disposing is true.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                Disposables.Dispose();
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
