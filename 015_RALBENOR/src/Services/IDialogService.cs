using Avalonia.Controls;

namespace RALBENOR.Services;

/// <summary>
/// Single service boundary for feature-spec dialogs. Features inject this instead of Window.ShowDialog
/// or runtime WindowLocator lookups. Reusable single-instance flows route through ShowSingletonAsync.
/// </summary>
public interface IDialogService
{
    /// <summary>Shows a modal dialog on its own and returns its typed result.</summary>
    Task<TResult?> ShowAsync<TResult>(Window dialog);
    /// <summary>Shows a modal dialog on its own and waits for it to close.</summary>
    Task ShowAsync(Window dialog);
    /// <summary>Shows a modal dialog on its own once the host is idle.</summary>
    Task ShowWhenIdleAsync(Window dialog);
    /// <summary>Shows a keyed singleton modal, reusing an already open window.</summary>
    Task<TResult?> ShowSingletonAsync<TResult>(string key, Func<Window> factory);
    /// <summary>Reports whether a keyed singleton modal is already open.</summary>
    bool IsSingletonOpen(string key);
    /// <summary>The main window, for the rare call site that must show its own window with an owner.</summary>
    Window? ForegroundWindow { get; }
    /// <summary>Ref-counted gate modal composed on by external modals (shell owns).</summary>
    IDisposable BeginExternalModal();
    /// <summary>
    /// The main window must be registered here before dialogs can use it as their owner.
    /// </summary>
    void OnMainWindowReady(Window mainWindow);
}
