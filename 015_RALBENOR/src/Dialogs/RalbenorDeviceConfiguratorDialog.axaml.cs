/*
 * Code-behind for the device configurator dialog: it loads its XAML, applies a window-position
 * workaround and reports a fixed 850 by 540 size. Escape closes the window. Other key releases
 * advance or reset a count of matching debug keys, and the view model is given that count after
 * each key. The view model is disposed once the window closes.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;

using RALBENOR.Utils;

namespace RALBENOR.Dialogs;

[SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1519:Braces should not be omitted from multi-line child statement", Justification = "Reviewed.")]
public partial class RalbenorDeviceConfiguratorDialog : ReactiveWindow<RalbenorDeviceConfiguratorDialogViewModel>, IAvaloniaDialogWindowSizeWorkaround
{
    /// <summary>
    /// Number of keys from RalbenorDebugKeyConstants.DebugRelease typed in a row, which is also the
    /// index of the next expected key.
    /// </summary>
    private UInt32 debugKeyIndex = 0U;

    public RalbenorDeviceConfiguratorDialog()
    {
        this.InitializeComponent();
        Utils.Extensions.ReactiveExtensions.FixWindowPositionWorkaround(this);
    }

    public Double HardcodedHeight => 540.0;

    public Double HardcodedWidth => 850.0;

    public void RalbenorDeviceConfiguratorDialog_KeyUp(Object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (debugKeyIndex < RalbenorDebugKeyConstants.DebugRelease.Length
                 && e.Key == RalbenorDebugKeyConstants.DebugRelease[debugKeyIndex])
        {
            // A wrong key resets the count to 0 even if it is the first key of the sequence. Once
            // the count equals the sequence length, the next non-Escape key also resets it.
            debugKeyIndex++;

            e.Handled = true;
        }
        else
        {
            debugKeyIndex = 0U;
            e.Handled = true;
        }

        if (DataContext is not RalbenorDeviceConfiguratorDialogViewModel vm)
        {
            return;
        }

        vm.ActivateDebugOptions(debugKeyIndex);
    }

    public void CloseButton_Click(Object sender, RoutedEventArgs e)
        => Close();

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Runs after the base close, so disposal happens only when the window is actually closed.
        ViewModel.Dispose();
    }

    private void InitializeComponent()
        => AvaloniaXamlLoader.Load(this);
}
