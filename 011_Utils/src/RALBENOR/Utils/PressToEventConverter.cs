/*
 * Turns raw pressed/released states fed to Process into single-click, double-click and
 * click-and-hold events. Initialize builds the Rx pipelines and runs again whenever a timing
 * property changes. A press not released within ClickAndHoldTime raises ClickAndHold, and a
 * shorter press counts as a click. Each click then waits DoubleClickTime for a second click.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Utils.Extensions;

namespace RALBENOR.Utils;

public sealed class PressToEventConverter : IPressToEventConverter, IDisposable
{
    public event EventHandler? SingleClick;

    public event EventHandler? DoubleClick;

    public event EventHandler? ClickAndHold;

    private readonly Subject<bool> _actionSubject = new();

    private TimeSpan _DoubleClickTime = TimeSpan.FromMilliseconds(200);
    public TimeSpan DoubleClickTime
    {
        get => _DoubleClickTime;
        set
        {
            _DoubleClickTime = value;
            // Rebuilding drops any buffered press and the remembered last click.
            Initialize();
        }
    }

    private TimeSpan _ClickAndHoldTime = TimeSpan.FromMilliseconds(500);
    public TimeSpan ClickAndHoldTime
    {
        get => _ClickAndHoldTime;
        set
        {
            _ClickAndHoldTime = value;
            Initialize();
        }
    }

    private IDisposable _delayDisposable = Disposable.Empty;

    private CompositeDisposable _mainDisposable = [];

    public PressToEventConverter()
    {
        Initialize();
    }

    private void Initialize()
    {
        // Disposing the old subscriptions first stops a rebuild from firing each event twice.
        _mainDisposable.Dispose();
        _mainDisposable = [];

        // handle ClickAndHold
        _actionSubject.Where(pressed => pressed).SelectMany(_ => Observable.Timer(ClickAndHoldTime).TakeUntil(_actionSubject.Where(pressed => !pressed))).Subscribe(_ => OnClickAndHold()).AddToCompositeDisposable(_mainDisposable);

        // Buffer(2, 1) slides a two-state window, and TimeValidator keeps only press-then-release
        // pairs, so one time is emitted per short click.
        var pressedStateSubject = _actionSubject.Publish().RefCount();

        // collect every two press states
        var releasedTimePairs = pressedStateSubject.Timestamp().Buffer(2, 1).Where(TimeValidator).Timestamp().Select(timestampedBoolLists => timestampedBoolLists.Timestamp).Publish().RefCount();

        // RefCount lets the TakeUntil below join this same pipeline. The state starts at MinValue,
        // so the first click's gap is huge and never counts as a double.
        releasedTimePairs.Synchronize().SubscribeWithState(DateTimeOffset.MinValue, (timestampOffset, state, innerAction) =>
        {
            // stop previous scheduling
            _delayDisposable.Dispose();

            // if user clicked a second time within the double click time
            if (timestampOffset - state <= DoubleClickTime)
            {
                // Example with the default 200 ms: releases at 0 and 150 ms give a 150 ms gap, so
                // the pending single-click timer is already disposed and MinValue resets the
                // pairing.
                OnDoubleClick();
                innerAction(DateTimeOffset.MinValue);
            }
            else
            {
                _delayDisposable = Observable.Timer(DoubleClickTime).TakeUntil(releasedTimePairs).Subscribe(_ => OnSingleClick());
                innerAction(timestampOffset);
            }
        }).DisposeWith(_mainDisposable);
    }

    private bool TimeValidator(IList<Timestamped<bool>> timestampedBoolLists)
    {
        if (timestampedBoolLists.Count == 2)
        {
            if (timestampedBoolLists[0].Value && !timestampedBoolLists[1].Value)
            {
                // A press held longer than ClickAndHoldTime is a hold, not a click.
                return timestampedBoolLists[1].Timestamp - timestampedBoolLists[0].Timestamp <= ClickAndHoldTime;
            }
        }

        return false;
    }

    private void OnSingleClick() => SingleClick?.Invoke(this, EventArgs.Empty);

    private void OnDoubleClick() => DoubleClick?.Invoke(this, EventArgs.Empty);

    private void OnClickAndHold() => ClickAndHold?.Invoke(this, EventArgs.Empty);

    public void Process(bool pressed) => _actionSubject.OnNext(pressed);
    #region IDisposable pattern

    bool _isDisposed;

    void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                _mainDisposable.Dispose();
                _delayDisposable.Dispose();
            }

            _isDisposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
    }
    #endregion
}
