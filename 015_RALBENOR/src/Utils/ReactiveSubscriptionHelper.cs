using System;
using System.Reactive.Linq;
using ReactiveUI;

namespace RALBENOR.Utils
{
    /// <summary>
    /// Helper class for ReactiveUI subscriptions with automatic main thread marshalling.
    /// </summary>
    public static class ReactiveSubscriptionHelper
    {
        /// <summary>
        /// Subscribe to an observable and receive callbacks on the main UI thread.
        /// </summary>
        /// <typeparam name="T">The type of value from the observable.</typeparam>
        /// <param name="source">The observable to subscribe to.</param>
        /// <param name="onNext">Callback to invoke when a new value is emitted (on main thread).</param>
        /// <returns>An IDisposable to unsubscribe.</returns>
        public static IDisposable SubscribeOnMainThread<T>(this IObservable<T> source, Action<T> onNext)
        {
            // ObserveOn moves only the onNext callbacks to the UI thread; the source itself still
            // produces on its own thread.
            return source.ObserveOn(RxApp.MainThreadScheduler).Subscribe(onNext);
        }

        /// <summary>
        /// Subscribe to an observable with DistinctUntilChanged and receive callbacks on the main UI thread.
        /// </summary>
        /// <typeparam name="T">The type of value from the observable.</typeparam>
        /// <param name="source">The observable to subscribe to.</param>
        /// <param name="onNext">Callback to invoke when a new value is emitted (on main thread).</param>
        /// <returns>An IDisposable to unsubscribe.</returns>
        public static IDisposable SubscribeWithDistinctUntilChanged<T>(this IObservable<T> source, Action<T> onNext)
        {
            // Duplicates are dropped before the thread switch, so consecutive equal values
            // (default equality) never reach the UI scheduler.
            return source.DistinctUntilChanged().ObserveOn(RxApp.MainThreadScheduler).Subscribe(onNext);
        }
    }
}
