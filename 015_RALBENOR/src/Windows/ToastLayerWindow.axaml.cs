/*
 * Keeps a transparent toast window, owned by another window, in line with that owner's
 * bottom-right corner. It shows the window while the host has toasts and hides it when the host
 * has none. Start wires the owner's move, size, scaling and close events, plus app-wide
 * activation, popup and window-open notifications. Those handlers reposition the layer, sync
 * Topmost with whether the application is in the foreground, or re-raise the layer.
 * WindowForegroundWatcher adds Win32 styles and message hooks so the layer never takes activation
 * and clicks outside a toast reach the windows below. The subscriptions collected in Start are
 * disposed when the layer closes.
 */
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using RALBENOR.Data.Services;
using RALBENOR.Pages.Controls;
using RALBENOR.ViewModels;

namespace RALBENOR.Windows;

/// <summary>
/// Hosts the notification stack in a transparent window pinned to the owner
/// window's bottom right corner.
/// </summary>
public partial class ToastLayerWindow : Window
{
    private readonly Window owner;

    private readonly CompositeDisposable subscriptions = new();

    /// <summary>
    /// The parameterless form uses a fresh Window as owner, so the layer only shows once that
    /// window is visible.
    /// </summary>
    public ToastLayerWindow() : this(new Window())
    {
    }

    public ToastLayerWindow(Window owner)
    {
        this.owner = owner;
        this.InitializeComponent();
        // On non-Windows platforms this does nothing; on Windows it adds this window's style and
        // message hooks.
        WindowForegroundWatcher.Track(this);
    }

    public NotificationHost Host => this.ToastHost;

    /// <summary>
    /// HasToastsChanged is attached before Host.Initialize, so any toast change raised during
    /// initialization already reaches OnHasToastsChanged.
    /// </summary>
    public void Start(INotificationService notifications, ILocalizationViewModel localization, IScheduler time)
    {
        this.Host.HasToastsChanged += this.OnHasToastsChanged;
        this.owner.Opened += this.OnOwnerOpened;
        this.GetObservable(TopLevel.ClientSizeProperty)
            .Subscribe(_ => this.Reposition())
            .DisposeWith(this.subscriptions);
        this.owner.GetObservable(TopLevel.ClientSizeProperty)
            .Subscribe(_ => this.Reposition())
            .DisposeWith(this.subscriptions);
        this.owner.PositionChanged += this.OnOwnerPositionChanged;
        this.owner.ScalingChanged += this.OnOwnerScalingChanged;
        this.owner.Closed += this.OnOwnerClosed;
        // This stream fires for every window's activation change, not just the owner's; the sync
        // is posted so it reads the settled state.
        WindowBase.IsActiveProperty.Changed
            .Subscribe(_ => Dispatch(this.SyncTopmost))
            .DisposeWith(this.subscriptions);
        WindowForegroundWatcher.Observe(this.owner, () => Dispatch(this.SyncTopmost));
        // Any popup in the app opening triggers a re-raise, since a popup may appear above the
        // layer.
        Popup.IsOpenProperty.Changed
            .Subscribe(this.OnHostOpenChanged)
            .DisposeWith(this.subscriptions);
        Window.WindowOpenedEvent.AddClassHandler<Window>(this.OnAnyWindowOpened)
            .DisposeWith(this.subscriptions);
        this.Host.Initialize(notifications, localization, time);
    }

    private void OnHasToastsChanged()
    {
        if (this.Host.HasToasts)
        {
            // If the owner is not visible yet, nothing is shown now; OnOwnerOpened re-runs this
            // check once the owner opens.
            if (!this.IsVisible && this.owner.IsVisible)
            {
                this.Show(this.owner);
                this.SyncTopmost();
                this.Reposition();
            }
        }
        else if (!this.Host.HasToasts && this.IsVisible)
        {
            // Hide keeps the window alive so later toasts can show it again.
            Hide();
        }
    }

    private void Reposition()
    {
        // A missing platform handle means the owner is gone, so screen conversion is skipped.
        if (!this.IsVisible || this.owner.PlatformImpl is null)
        {
            return;
        }

        // Clamping to the working area keeps toasts on screen. For example, a corner at (2000,
        // 1100) with a working area ending at (1920, 1040) becomes (1920, 1040). A 300x200 client
        // at scaling 1.5 is 450x300 pixels, giving position (1470, 740).
        PixelPoint ownerBotRight = this.owner.PointToScreen(new Point(this.owner.ClientSize.Width, this.owner.ClientSize.Height));
        var workingArea = this.Screens.ScreenFromWindow(this.owner);

        if (workingArea is not null)
        {
            ownerBotRight = new PixelPoint(
                Math.Min(ownerBotRight.X, workingArea.WorkingArea.Right),
                Math.Min(ownerBotRight.Y, workingArea.WorkingArea.Bottom));
        }

        var size = PixelSize.FromSize(this.ClientSize, this.DesktopScaling);
        this.Position = new PixelPoint(ownerBotRight.X - size.Width, ownerBotRight.Y - size.Height);
    }

    private void SyncTopmost()
    {
        // When the watcher returns null (not Windows, or no HWND), the fallback is topmost if any
        // desktop-lifetime window is active, else false.
        bool topmost = WindowForegroundWatcher.IsApplicationForeground(this.owner)
            ?? Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && desktop.Windows.Any(static window => window.IsActive);
        if (this.Topmost != topmost)
        {
            this.Topmost = topmost;
        }
    }

    private void BringForwardIfVisible()
    {
        if (!this.IsVisible || !this.Topmost)
        {
            return;
        }

        // Clearing and re-setting Topmost puts the layer back above windows or popups that
        // appeared after it.
        this.Topmost = false;
        this.Topmost = true;
    }

    private static void Dispatch(Action action)
    {
        // Posting at Background priority runs the action after the current property change or
        // event has finished processing.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
    }

    protected override void OnClosed(EventArgs e)
    {
        this.subscriptions.Dispose();
        this.Host.Dispose();
        base.OnClosed(e);
    }

    private void OnOwnerOpened(object? sender, EventArgs e) => this.OnHasToastsChanged();

    private void OnOwnerPositionChanged(object? sender, PixelPointEventArgs e) => this.Reposition();

    private void OnOwnerScalingChanged(object? sender, EventArgs e) => this.Reposition();

    /// <summary>
    /// Closing the layer here leads to OnClosed, which releases the subscriptions and the host.
    /// </summary>
    private void OnOwnerClosed(object? sender, EventArgs e) => this.Close();

    private void OnHostOpenChanged(AvaloniaPropertyChangedEventArgs<bool> args)
    {
        // NewValue is optional; a missing value counts as false, so only openings trigger a
        // re-raise.
        if (args.NewValue.GetValueOrDefault())
        {
            Dispatch(this.BringForwardIfVisible);
        }
    }

    private void OnAnyWindowOpened(Window window, RoutedEventArgs e)
    {
        // The layer's own opening is skipped; any other window may cover it.
        if (window != this)
        {
            Dispatch(this.BringForwardIfVisible);
        }
    }
}

/// <summary>
/// Win32 hooks that keep the toast layer from taking activation and report
/// whether the application owns the foreground window.
/// </summary>
internal static class WindowForegroundWatcher
{
    private const uint WsExNoActivate = 0x08000000;
    private const uint WsExToolWindow = 0x00000080;

    private const uint WmMouseActivate = 0x0021;
    private const uint WmNcHitTest = 0x0084;
    private const uint WmActivateApp = 0x001C;
    private const int MaNoActivate = 3;
    private static readonly nint HtTransparent = new(-1);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    public static void Track(Window window)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The tool-window and no-activate extended styles keep the layer off the taskbar and from
        // taking focus.
        Win32Properties.AddWindowStylesCallback(window, static (style, exStyle) => (style, exStyle | WsExToolWindow | WsExNoActivate));
        Win32Properties.AddWndProcHookCallback(window, new WndProcHook(window).Handle);
    }

    public static bool? IsApplicationForeground(Window window)
    {
        // Null means the answer is unknown here, and callers then fall back to their own check.
        if (!OperatingSystem.IsWindows()
            || window.TryGetPlatformHandle() is not { HandleDescriptor: "HWND" })
        {
            return null;
        }

        nint hwnd = GetForegroundWindow();
        // The result is true only if a foreground window exists, its thread lookup succeeds, and
        // it belongs to this process.
        return hwnd != nint.Zero
            && GetWindowThreadProcessId(hwnd, out uint foregroundProcessId) != 0
            && foregroundProcessId == Environment.ProcessId;
    }

    public static void Observe(Window window, Action onChange)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The hook returns zero without setting handled, so the activation message still gets its
        // normal processing.
        Win32Properties.AddWndProcHookCallback(
            window,
            (nint hWnd, uint msg, nint wParam, nint lParam, ref bool handled) =>
            {
                if (msg == WmActivateApp)
                {
                    onChange();
                }

                return nint.Zero;
            });
    }

    // Mouse activation never activates the toast layer, and hit tests outside
    // a toast fall through to the windows below.
    private sealed class WndProcHook
    {
        public WndProcHook(Window window)
        {
            // The screen point is turned into client coordinates and hit-tested. It counts as a
            // toast only if the hit visual is or sits inside a NotificationToast.
            this.isToast = former =>
            {
                if (window.InputHitTest(window.PointToClient(former)) is not Visual target)
                {
                    return false;
                }

                return target.FindAncestorOfType<NotificationToast>(includeSelf: true) is not null;
            };
        }

        private readonly Func<PixelPoint, bool> isToast;

        public nint Handle(nint hWnd, uint msg, nint wParam, nint lParam, ref bool handled)
        {
            // Answering no-activate lets a click reach the toast without activating the layer.
            if (msg == WmMouseActivate)
            {
                handled = true;
                return MaNoActivate;
            }

            // Points outside any toast report transparent, so clicks on empty parts of the layer
            // go to the window beneath.
            if (msg == WmNcHitTest && !this.isToast(GetPointFromMessage(lParam)))
            {
                handled = true;
                return HtTransparent;
            }

            return nint.Zero;
        }
    }

    /// <summary>
    /// The low word of lParam is x and the high word is y, each read as a signed 16-bit value. This
    /// keeps negative coordinates on monitors left of or above the primary: a low word of 0xFFF6
    /// becomes x = -10.
    /// </summary>
    private static PixelPoint GetPointFromMessage(nint lParam)
    {
        long raw = lParam.ToInt64();
        return new PixelPoint(
            unchecked((short)(raw & 0xFFFF)),
            unchecked((short)((raw >> 16) & 0xFFFF)));
    }
}
