/*
 * Avalonia dialog that builds its view model from DI services plus the constructor arguments, uses
 * it as DataContext and forwards its VST parameter changes as an event. The Map and Unmap buttons
 * raise their own events and then close the window, while Escape and the Close button only close
 * it. Button handlers are attached while the component loads and detached in OnClosed. When a
 * NumericUpDown's template is applied, its inner text box is focused with its text selected.
 */
using System;
using RALBENOR.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.DependencyInjection;

namespace RALBENOR.Dialogs;

public partial class MapParamsDialog : Window
{
    public delegate void MapPressedHandler();
    private MapPressedHandler? _onMapPressed;
    /// <summary>
    /// Handlers go into a private delegate field, so the click handlers can invoke them directly.
    /// </summary>
    public event MapPressedHandler? MapPressed
    {
        add => _onMapPressed += value;
        remove => _onMapPressed -= value;
    }
    public delegate void UnmapPressedHandler();
    private UnmapPressedHandler? _onUnmapPressed;
    public event UnmapPressedHandler? UnmapPressed
    {
        add => _onUnmapPressed += value;
        remove => _onUnmapPressed -= value;
    }
    public delegate void VstParamChangedHandler(ushort param, bool useRange);
    private VstParamChangedHandler? _onVstParamChanged;
    public event VstParamChangedHandler? VstParamChanged
    {
        add => _onVstParamChanged += value;
        remove => _onVstParamChanged -= value;
    }
    /// <summary>
    /// Only the full constructor assigns this, so after the parameterless constructor VM stays
    /// null.
    /// </summary>
    private readonly MapParamsDialogModelView mapParamsDialogModelView = null!;
    private MapParamsDialogModelView VM => mapParamsDialogModelView;

    public MapParamsDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the XAML and wires the buttons before the view model exists.
    /// App.ServiceProvider must be set, and GetRequiredService throws if ViewModelServices is not
    /// registered.
    /// </summary>
    public MapParamsDialog(string title, string outputMessage, int fixtureSize, Func<bool, int> suggestStart, IMainWindowViewModel mainWindowViewModel) : this()
    {
        // Get the ViewModelServices from DI container
        var viewModelServices = App.ServiceProvider!.GetRequiredService<ViewModelServices>();
        this.mapParamsDialogModelView = new MapParamsDialogModelView(viewModelServices, title, outputMessage, fixtureSize, suggestStart, mainWindowViewModel);
        // Subscribe to VST map param changes from the view model
        VM.OnVstParamChanged += (param, useRange) => _onVstParamChanged?.Invoke(param, useRange);
        // Set the DataContext to the MapParamsDialogModelView so the dialog can access all properties
        DataContext = VM;
    }

    /// <summary>
    /// Enter follows the same path as the Map button, raising MapPressed and closing, but only when
    /// the view model exists and reports CanMap. Handled stops the key from routing further.
    /// </summary>
    public void keyDownEventHandler(object? sender, KeyEventArgs e)
    {
        var vm = this.VM;
        if (e.Key == Key.Enter && vm != null && vm.CanMap)
        {
            // The sender and event arguments are not read by MapButtonClick, so null is passed.
            MapButtonClick(null, null!);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            this.Close();
            e.Handled = true;
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        this.FindControl<RALBENOR.Avalonia.Views.Controls.RalbenorButton>("MapButton").Click += MapButtonClick;
        this.FindControl<RALBENOR.Avalonia.Views.Controls.RalbenorButton>("UnmapButton").Click += UnmapButtonClick;
        this.FindControl<RALBENOR.Avalonia.Views.Controls.RalbenorButton>("CloseButton").Click += CloseButtonClick;
    }
    private void CloseButtonClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void MapButtonClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Subscribers run while the dialog is still open, before Close.
        _onMapPressed?.Invoke();
        Close();
    }

    private void UnmapButtonClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        _onUnmapPressed?.Invoke();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Detaching the handlers drops the buttons' references to this dialog.
        this.FindControl<RALBENOR.Avalonia.Views.Controls.RalbenorButton>("MapButton").Click -= MapButtonClick;
        this.FindControl<RALBENOR.Avalonia.Views.Controls.RalbenorButton>("UnmapButton").Click -= UnmapButtonClick;
        this.FindControl<RALBENOR.Avalonia.Views.Controls.RalbenorButton>("CloseButton").Click -= CloseButtonClick;
    }

    protected override void OnApplyTemplate(global::Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Any exception from the lookup is swallowed, so applying the template still completes.
        try
        {
            var numericUpDown = this.FindControl<NumericUpDown>("PART_NumericUpDown");
            if (numericUpDown != null)
            {
                numericUpDown.TemplateApplied += NumericUpDownTemplateApplied;
            }
        }
        catch (Exception)
        {
        }
        }

    private void NumericUpDownTemplateApplied(object? sender, global::Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        if (e.NameScope is not global::Avalonia.Controls.INameScope scope) return;
        var textBox = scope.Find<TextBox>("PART_TextBox");
        if (textBox is not null)
        {
            // Loaded priority delays focusing until the control is laid out. SelectAll lets typing
            // replace the current value.
            global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                textBox.Focus();
                textBox.SelectAll();
            }, global::Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }
}
