/*
 * Sends each published output frame to a list of handlers. Subscribing and unsubscribing build a
 * new array under a lock, while Publish reads the current array without locking. A handler that
 * throws is logged, and the handlers after it still run. Subscribe returns a disposable that
 * removes the handler again.
 */
using RALBENOR.Data.Logger;
using RALBENOR.Merge;

namespace RALBENOR.Output.Network;

public sealed class OutputFrameTap
{
    private readonly IRalbenorLogger _logger;

    private readonly object _gate = new object();

    /// <summary>
    /// The array is replaced whole rather than changed in place, so a Publish already running keeps
    /// going through the array it read.
    /// </summary>
    private volatile OutputFrameHandler[] _handlers = Array.Empty<OutputFrameHandler>();

    public OutputFrameTap(IRalbenorLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(bb.bh(41382));
    }

    public IDisposable Subscribe(OutputFrameHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler, bb.bh(41385));
        lock (_gate)
        {
            var handlers = _handlers;
            var list = new OutputFrameHandler[bc.bk(1) + handlers.Length];
            ReadOnlySpan<OutputFrameHandler> existing = new ReadOnlySpan<OutputFrameHandler>(handlers);
            existing.CopyTo(new Span<OutputFrameHandler>(list).Slice(bc.bk(0), existing.Length));
            list[bc.bk(0) + existing.Length] = handler;
            _handlers = list;
        }

        return System.Reactive.Disposables.Disposable.Create(delegate
        {
            lock (_gate)
            {
                // Only the first matching entry is removed, so a handler subscribed twice stays in
                // the list until both of its disposables are disposed.
                var index = Array.IndexOf(_handlers, handler);
                if (index >= bc.bk(0))
                {
                    _handlers = _handlers.Where((_, i) => i != index).ToArray();
                }
            }
        });
    }

    public void Publish(IOutputSnapshot frame, DateTimeOffset sentAtUtc)
    {
        var handlers = _handlers;
        for (var i = bc.bk(0); i < handlers.Length; i += bc.bk(1))
        {
            var outputFrameHandler = handlers[i];
            try
            {
                outputFrameHandler(frame, sentAtUtc);
            }
            catch (Exception exception)
            {
                _logger.LogException(exception);
            }
        }
    }
}
