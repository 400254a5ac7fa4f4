/*
 * Extension helpers for disposable bookkeeping, Avalonia dialog sizing and Rx operators that run
 * an async function for each source item. The two operators differ in what happens to items that
 * arrive while a call is running: ExhaustMap drops them, and ExhaustMapLatest keeps only the
 * newest and runs it next. Both guard observer calls with a per-subscription lock and hold back
 * OnCompleted until the running call ends.
 */
using Avalonia.Controls;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace RALBENOR.Utils.Extensions;

public static class ReactiveExtensions
{
    /// <summary>
    /// Returns the passed collection with the disposable added; for null it adds nothing and
    /// returns a new empty CompositeDisposable instead.
    /// </summary>
    public static CompositeDisposable AddToCompositeDisposable(this IDisposable? @this, CompositeDisposable compositeDisposable)
    {
        var ret = compositeDisposable;

        if (@this == null)
        {
            ret = [];
        }
        else
        {
            ret.Add(@this);
        }

        return ret;
    }

    public static Window FixWindowPositionWorkaround(this Window @this)
    {
        // Only windows implementing the workaround interface are changed. Non-resizable ones also
        // get their max size pinned, and Manual stops SizeToContent from overriding the hardcoded
        // size.
        if (@this is IAvaloniaDialogWindowSizeWorkaround size)
        {
            @this.Height = size.HardcodedHeight;
            @this.Width = size.HardcodedWidth;

            if (!@this.CanResize)
            {
                @this.MaxHeight = size.HardcodedHeight;
                @this.MaxWidth = size.HardcodedWidth;
            }

            @this.SizeToContent = SizeToContent.Manual;
        }

        return @this;
    }

    /// <summary>
    /// Subscribes to <paramref name="source"/> with state
    /// </summary>
    public static IDisposable SubscribeWithState<T, TState>(this IObservable<T> source,
        TState initialState,
        Action<T, TState, Action<TState>> onNext)
    {
        // The captured parameter holds the state: onNext gets the current value and a setter whose
        // value the next item sees, one state per subscription.
        return source.Subscribe(t => onNext(t, initialState, s => initialState = s));
    }

    public static IObservable<TResult> ExhaustMap<TSource, TResult>(
    this IObservable<TSource> source,
    Func<TSource, Task<TResult>> methodAsync) =>
    Observable.Create<TResult>(observer =>
    {
        int gate = 0;                     // 0 = free, 1 = busy
        object sync = new();               // protects observer.OnNext from races with OnCompleted
        bool completed = false;

        return source.Subscribe(
            async item =>
            {
                // The gate is claimed only when free, so an item arriving during a running call is
                // dropped, not queued.
                if (Interlocked.CompareExchange(ref gate, 1, 0) == 1) return;   // busy → skip
                try
                {
#pragma warning disable VSTHRD003
                    var result = await methodAsync(item).ConfigureAwait(false);
#pragma warning restore VSTHRD003
                    lock (sync) observer.OnNext(result);
                }
                catch (Exception ex)
                {
                    lock (sync) observer.OnError(ex);
                }
                finally
                {
                    // Resetting the gate under the same lock as the completion handler means
                    // OnCompleted is raised by whichever finishes last, the source or the running
                    // call.
                    lock (sync)
                    {
                        Interlocked.Exchange(ref gate, 0);
                        if (completed) observer.OnCompleted();
                    }
                }
            },
            ex => { lock (sync) observer.OnError(ex); },
            () => { lock (sync) { completed = true; if (Volatile.Read(ref gate) == 0) observer.OnCompleted(); } });
    });

    public static IObservable<TResult> ExhaustMapLatest<TSource, TResult>(
        this IObservable<TSource> source,
        Func<TSource, Task<TResult>> methodAsync) =>
        Observable.Create<TResult>(observer =>
        {
            object sync = new();
            bool busy = false;
            bool hasPending = false;
            TSource pending = default!;
            bool completed = false;

            async Task Drain()
            {
                while (true)
                {
                    TSource item;
                    lock (sync)
                    {
                        // Busy is cleared under the same lock as this empty check, so a new item
                        // either is seen here or finds busy false and becomes the worker itself.
                        if (!hasPending) { busy = false; if (completed) observer.OnCompleted(); return; }   // queue empty → go idle
                        item = pending;
                        hasPending = false;                          // consumed
                    }
                    try
                    {
                        var result = await methodAsync(item).ConfigureAwait(false);
                        lock (sync) observer.OnNext(result);
                    }
                    catch (Exception ex)
                    {
                        lock (sync) { busy = false; observer.OnError(ex); }
                        return;                                      // terminal error
                    }
                }
            }

            return source.Subscribe(async item =>
            {
                lock (sync)
                {
                    // A newer item overwrites an unprocessed one: if A is running while B and then
                    // C arrive, only C runs next.
                    pending = item;
                    hasPending = true;
                    if (busy) return;   // worker is draining; it will pick this up
                    busy = true;
                }
                await Drain().ConfigureAwait(false);   // we're the worker: drain loop
            },
            ex => { lock (sync) observer.OnError(ex); },
            () => { lock (sync) { completed = true; if (!busy) observer.OnCompleted(); } });
        });
}
