/*
 * Dialog window that collects a fader value. Enter runs the view model's
 * CalculateFaderValueCommand, and each value that command emits closes the window. Escape or the
 * close button close it directly. Closing disposes the view model. After templates are applied,
 * the inner numeric up/down is put into edit mode so typing can start at once.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using Avalonia.ReactiveUI;
using System.Reactive.Disposables;

namespace RALBENOR.Dialogs;

public partial class InputFaderValueDialog : ReactiveWindow<InputFaderValueDialogViewModel>
{
    /// <summary>
    /// Holds the ViewModel subscription and the command subscriptions; each non-null ViewModel
    /// assigned adds its own command subscription here.
    /// </summary>
    private CompositeDisposable _subscriptions { get; } = new();

    public InputFaderValueDialog()
    {
        InitializeComponent();

        // Subscriptions wait for a non-null ViewModel, since it is usually assigned after
        // construction; they are added to _subscriptions.
        this
            .WhenAnyValue(o => o.ViewModel)
            .Where(static vm => vm != null)
            .Subscribe(SubscribeCommands)
            .AddToCompositeDisposable(_subscriptions);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    // Close on keyboard inputs
    public void keyDownEventHandler(object sender, KeyEventArgs e)
    {
        const Key vk_enter = Key.Enter;
        const Key vk_esc = Key.Escape;
        if (e.Key == vk_enter)
        {
            // The window is not closed here; SubscribeCommands closes it once the command emits a
            // value.
            CommandExecutor.ExecuteCommand(ViewModel.CalculateFaderValueCommand);
            // Marking the key handled keeps later handlers from processing it again.
            e.Handled = true;
        }
        else if (e.Key == vk_esc)
        {
            CloseButtonClicked(this, null);
            e.Handled = true;
        }
    }

    public void CloseButtonClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    override protected void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Disposed after the base call so the view model is still usable by handlers of the Closed
        // event.
        ViewModel.Dispose();
    }

    // When the Template is Applied to the window, Find the numeric up/down control in order to allow the 
    // Text Content to be focused and Text to be Selected.
    override protected void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        try
        {
            var nud = this.FindControl<RalbenorNumericUpDown>("PART_NumericUpDown");
            if(nud != null)
            {
                nud.TemplateApplied += ((a, b) =>
                {
                    var nudLocal = a as RalbenorNumericUpDown;
                    if (nudLocal != null)
                    {

                        // BeginEdit is queued at Loaded priority instead of called directly, so it
                        // runs after the numeric control has finished applying its template.
                        global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(new Action(nudLocal.BeginEdit), global::Avalonia.Threading.DispatcherPriority.Loaded);

                    }
                });
            }
        }
        catch (Exception) { }
    }

    private void SubscribeCommands(InputFaderValueDialogViewModel viewModel)
    {
        viewModel.CalculateFaderValueCommand
            .Subscribe(fValue =>
            {
                CloseButtonClicked(this, null);
            })
            .AddToCompositeDisposable(_subscriptions);
    }
}
