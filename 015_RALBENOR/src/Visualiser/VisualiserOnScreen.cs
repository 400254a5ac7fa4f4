using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using RALBENOR.Data.Services;

namespace RALBENOR.Visualiser {
    /// <summary>
    /// Whether the pop-out should be up. A caller states its rule with <see cref="ShowWith"/>,
    /// and <see cref="ShowAsync"/> brings the pop-out up only while that rule holds, waiting for
    /// the window's first frame when it is not yet showing.
    /// </summary>
    public sealed class VisualiserOnScreen {
        private readonly Lazy<IVisualiserAim> visualiser;
        private readonly IScreenCatchUp screen;
        private Func<bool> showRule;
        private TaskCompletionSource<bool> frameWait;

        public VisualiserOnScreen(
            Lazy<IVisualiserAim> visualiser,
            IScreenCatchUp screen)
        {
            this.visualiser = visualiser;
            this.screen = screen;
        }

        /// <summary>
        /// Makes the caller's rule the one that decides whether the pop-out shows.
        /// </summary>
        /// <param name="show">Asked each time the pop-out is about to be shown.</param>
        /// <returns>Drops the rule again, if it is still the current one.</returns>
        public IDisposable ShowWith(Func<bool> show) {
            ArgumentNullException.ThrowIfNull(show);
            showRule = show;
            return Disposable.Create(
                () => {
                    // A newer rule may have replaced this one; disposing the old handle then
                    // leaves the newer rule in place.
                    if (ReferenceEquals(
                            showRule,
                            show)) {
                        showRule = null;
                    }
                });
        }

        /// <summary>
        /// The window's Hidden handler. Releases a wait for a frame that can
        /// no longer come.
        /// </summary>
        public void Hidden() {
            // Cleared before release, so a ShowAsync that starts next begins a fresh wait.
            TaskCompletionSource<bool> wait = frameWait;
            frameWait = null;
            wait?.TrySetResult(false);
        }

        /// <summary>
        /// Whether the pop-out shows the wire. Fails at once when no rule asks for it;
        /// otherwise waits for the window's first frame and, if it still does not show
        /// the wire, for one more screen frame.
        /// </summary>
        public async Task<bool> ShowAsync() {
            // A missing rule counts as no; the rule is asked before the window is touched, so a
            // refused show never creates the visualiser.
            if (showRule?.Invoke() != true) {
                return false;
            }
            // Reading Value creates the visualiser on first use; later calls reuse the same one.
            IVisualiserAim aim = visualiser.Value;
            if (aim.ShowsTheWire) {
                return true;
            }
            // False when Hidden released the wait before a frame came, so a hidden window is never
            // reported as shown.
            bool shown = await WaitForFrame(aim);
            if (!shown) {
                return false;
            }
            if (!aim.ShowsTheWire) {
                // The first frame can arrive before the wire is drawn, so one more screen frame is
                // given; after that the answer stands.
                await screen.NextFrameAsync();
            }
            return aim.ShowsTheWire;
        }

        private Task<bool> WaitForFrame(IVisualiserAim aim) {
            // Reopened while a window still comes up: keep waiting for that same window
            TaskCompletionSource<bool> wait = frameWait;
            if (wait != null) {
                return wait.Task;
            }
            TaskCompletionSource<bool> current = new TaskCompletionSource<bool>();
            frameWait = current;

            // Unhooked once there, so later frames do not signal the task again
            Action onFrameShown = null;
            onFrameShown = () => {
                aim.FrameShown -= onFrameShown;
                // Only clears the slot if Hidden or a newer wait has not already replaced it.
                if (ReferenceEquals(
                        frameWait,
                        current)) {
                    frameWait = null;
                }
                current.TrySetResult(true);
            };
            aim.FrameShown += onFrameShown;
            return current.Task;
        }
    }
}
