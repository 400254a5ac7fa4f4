/*
 * Runs registered callbacks once per compositor animation frame. A frame is requested only while
 * there are subscribers and a frame source has been attached. OnFrame adds a callback and arms a
 * frame request, which is made directly on the UI thread or posted to it. Each frame clears the
 * armed flag, runs a snapshot of the callbacks and arms again if any remain. The subscriber list,
 * snapshot, armed flag and frame source are all guarded by _gate. Disposing a returned
 * subscription removes its callback, and disposing the service stops all further frames.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Threading;

namespace RALBENOR.Services
{
    /// <summary>
    /// Avalonia implementation of <see cref="IUiTickService"/>. Owns the once-per-frame
    /// contract behind <see cref="UiTickService.Current"/>.
    /// <para>
    /// <see cref="Attach(TopLevel)"/> supplies the frame clock from the application's main
    /// window; until then <see cref="OnFrame"/> just subscribes (armed lazily) and fires once
    /// attached. No timers anywhere — pacing comes from the compositor's animation frame.
    /// Frames never arm when nothing is subscribed, so idle views still cost nothing.
    /// </para>
    /// </summary>
    public sealed class UiTickService : IUiTickService, IDisposable
    {
        private readonly object _gate = new();
        private readonly List<Action> _subscribers = new();
        /// <summary>
        /// Cached once so each frame request passes the same delegate instead of allocating a new
        /// method-group delegate.
        /// </summary>
        private readonly Action<TimeSpan> _onAnimationFrame;

        private Action<Action<TimeSpan>>? _requestFrame;
        /// <summary>
        /// Copy-on-write array replaced on every add or remove, so a frame can iterate it outside
        /// the lock while callbacks subscribe or unsubscribe.
        /// </summary>
        private Action[] _snapshot = Array.Empty<Action>();
        /// <summary>
        /// True from a frame request until its callback runs, which keeps at most one request
        /// pending.
        /// </summary>
        private bool _armed;
        private bool _disposed;
        private readonly Func<bool> _onUiThread;
        private readonly Action<Action> _postToUiThread;

        public static IUiTickService Current { get; set; }

        public UiTickService()
            : this(() => Dispatcher.UIThread.CheckAccess(), action => Dispatcher.UIThread.Post(action))
        {
        }

        /// <summary>
        /// Takes the UI-thread check and post as delegates. The public constructor binds them to
        /// Avalonia's UI dispatcher.
        /// </summary>
        internal UiTickService(Func<bool> onUiThread, Action<Action> postToUiThread)
        {
            _onUiThread = onUiThread;
            _postToUiThread = postToUiThread;
            _onAnimationFrame = OnAnimationFrame;
        }

        public void Attach(TopLevel topLevel)
        {
            ArgumentNullException.ThrowIfNull(topLevel);
            Attach(callback => topLevel.RequestAnimationFrame(callback));
        }

        /// <summary>
        /// Generalization of <see cref="Attach(TopLevel)"/>: supplies the frame clock from any
        /// delegate. Only the first attach wins.
        /// </summary>
        internal void Attach(Action<Action<TimeSpan>> requestFrame)
        {
            ArgumentNullException.ThrowIfNull(requestFrame);
            lock (_gate)
            {
                // A second attach, or an attach after Dispose, is silently ignored.
                if (_disposed || _requestFrame != null)
                {
                    return;
                }

                _requestFrame = requestFrame;
            }

            // Starts ticking for callbacks that subscribed before any frame source existed.
            ArmFrame();
            RALBENOR.Utils.Analytics.Breadcrumbs.Drop("UI", "UiTickService.Attached",
                $"subs={_subscribers.Count}");
        }

        public IDisposable OnFrame(Action callback)
        {
            ArgumentNullException.ThrowIfNull(callback);
            lock (_gate)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(UiTickService));
                }

                // Adding the same delegate twice makes it run twice per frame. Each subscription's
                // Remove drops one occurrence.
                _subscribers.Add(callback);
                _snapshot = _subscribers.ToArray();
            }

            ArmFrame();
            return new Subscription(this, callback);
        }

        private void ArmFrame()
        {
            Action<Action<TimeSpan>> request;
            lock (_gate)
            {
                if (_disposed || _armed || _subscribers.Count == 0 || _requestFrame == null)
                {
                    return;
                }

                request = _requestFrame;
                // Set before the lock is released, so concurrent ArmFrame calls return early
                // instead of requesting a second frame.
                _armed = true;
            }

            if (_onUiThread())
            {
                request(_onAnimationFrame);
                return;
            }

            PostRequest(request);
        }

        private void PostRequest(Action<Action<TimeSpan>> request)
        {
            _postToUiThread(() =>
            {
                lock (_gate)
                {
                    // Subscribers may have left between posting and running. Clearing _armed here
                    // lets a later OnFrame arm again.
                    if (_disposed || _subscribers.Count == 0)
                    {
                        _armed = false;
                        return;
                    }
                }

                request(_onAnimationFrame);
            });
        }

        private void OnAnimationFrame(TimeSpan _)
        {
            Action[] frameSubscribers;
            lock (_gate)
            {
                // Cleared first so the ArmFrame at the end can request the next frame. If a
                // callback subscribes mid-frame and arms, that final call just returns.
                _armed = false;
                if (_disposed)
                {
                    return;
                }

                frameSubscribers = _snapshot;
            }

            // Callbacks added during this frame first run on the next one. Callbacks removed
            // during it still run this time, because they are in the captured snapshot.
            foreach (var callback in frameSubscribers)
            {
                try
                {
                    callback();
                }
                catch (Exception ex)
                {
                    // The exception is recorded and swallowed, so the remaining callbacks still
                    // run and the re-arm still happens.
                    RALBENOR.Utils.Analytics.Breadcrumbs.Drop("UI", "UiTickService.CallbackThrew",
                        ex.GetType().Name);
                }
            }

            // Re-arm only while subscribers remain, so the UI idles once they unsubscribe.
            ArmFrame();
        }

        private void Remove(Action callback)
        {
            lock (_gate)
            {
                if (_subscribers.Remove(callback))
                {
                    // Falls back to the shared empty array when the last subscriber leaves.
                    _snapshot = _subscribers.Count == 0 ? Array.Empty<Action>() : _subscribers.ToArray();
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                // A frame already requested is not cancelled; OnAnimationFrame sees this flag and
                // returns. Afterwards OnFrame throws and Attach is ignored.
                _disposed = true;
                _subscribers.Clear();
                _snapshot = Array.Empty<Action>();
                _requestFrame = null;
            }
        }

        private sealed class Subscription : IDisposable
        {
            private UiTickService? _owner;
            private Action? _callback;

            public Subscription(UiTickService owner, Action callback)
            {
                _owner = owner;
                _callback = callback;
            }

            public void Dispose()
            {
                // Only the first Dispose call sees non-null values, so Remove runs at most once
                // per subscription even under concurrent or repeated disposal.
                var owner = Interlocked.Exchange(ref _owner, null);
                var callback = Interlocked.Exchange(ref _callback, null);
                if (owner != null && callback != null)
                {
                    owner.Remove(callback);
                }
            }
        }
    }
}
