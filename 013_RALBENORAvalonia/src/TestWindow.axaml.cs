/*
 * Loads the window's markup, keeps its ScrollViewer named "scroller", binds a fresh
 * TestWindowViewModel as data context and attaches developer tools.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace RALBENOR.Avalonia;

public partial class TestWindow : Window
{
    private readonly ScrollViewer _scroller;
    
    public TestWindow()
    {
        InitializeComponent();
        // This lookup has to follow InitializeComponent, because the named control only exists
        // once the markup has loaded.
        _scroller = this.FindControl<ScrollViewer>("scroller")!;
        this.DataContext = new TestWindowViewModel();
        this.AttachDevTools();
    }
    
    public void KeyDownEventHandler(object? o, KeyEventArgs keyEventArgs)
    {
    }
}
