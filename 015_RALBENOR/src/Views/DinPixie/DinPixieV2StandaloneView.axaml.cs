using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Utilities;
using Avalonia.VisualTree;
using RALBENOR.ViewModels.DinPixieV2;
using System;
using System.Linq;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2StandaloneView : UserControl
{
    /// <summary>
    /// Subscription to the global IsVisible change stream, live only while attached.
    /// </summary>
    private IDisposable? _isVisibleSub;

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        _isVisibleSub = IsVisibleProperty.Changed.Subscribe(e =>
        {
            // IsVisibleProperty.Changed fires on every visibility change across the entire control tree.
            // Filter immediately to avoid unnecessary Dispatcher.Post overhead on every unrelated prop change.
            if (e.Sender is not RALBENOR.Avalonia.Views.Controls.RalbenorTextBox etb)
                return;
            if (!etb.Classes.Contains("rename"))
                return;
            if (!e.NewValue.GetValueOrDefault())
                return;

            // Only handle rename boxes that are visible within this view's subtree.
            if (etb.FindAncestorOfType<DinPixieV2StandaloneView>() != this)
                return;

            // Deferred so focus and selection run after the box has finished becoming visible;
            // focusing inside the change notification itself may not take.
            Dispatcher.UIThread.Post(() =>
            {
                etb.Focus(NavigationMethod.Pointer);
                etb.SelectAll();
            });
        });
    }

    /// <summary>
    /// Disposing here stops the static Changed stream from holding this view after it leaves the
    /// tree; a re-attach subscribes afresh.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _isVisibleSub?.Dispose();
        _isVisibleSub = null;
        base.OnDetachedFromVisualTree(e);
    }

    private void OnNameFrameBlur(object? sender, RoutedEventArgs e)
    {
        // Blur can fire when no rename is in progress; only an active rename is committed or
        // cancelled.
        if (DataContext is not DinPixieV2StandaloneViewModel vm || !vm.IsRenaming)
            return;

        var draft = vm.NameDraft?.Trim() ?? string.Empty;
        // A blank or unchanged name commits nothing and cancels instead. Comparison is ordinal
        // after trimming, so "  Pad 1 " against stored "Pad 1" cancels.
        if (draft.Length > 0 && !string.Equals(draft, vm.StoredTitle, StringComparison.Ordinal))
            vm.RenameCommand.Execute().Subscribe(_ => { }, _ => { });
        else
            vm.CancelRenameCommand.Execute().Subscribe(_ => { }, _ => { });
    }

    public DinPixieV2StandaloneView()
    {
        InitializeComponent();
        OpenConfigButton.Command = ReactiveUI.ReactiveCommand.Create(OpenConfigTab);
    }

    private void OpenConfigTab()
    {
        // Find the ancestor TabControl and switch to Configuration tab (index 0).
        var tabControl = this.FindAncestorOfType<TabControl>();
        if (tabControl is null) return;
        tabControl.SelectedIndex = 0;

        // After the tab becomes visible, scroll the spotlit pad card into view.
        Dispatcher.UIThread.Post(() =>
        {
            // Takes the first spotlit Border under the whole TabControl, not only this view.
            var spotlit = tabControl.GetVisualDescendants()
                .OfType<Border>()
                .FirstOrDefault(b => b.Classes.Contains("spotlit"));
            if (spotlit is null)
                return;

            spotlit.BringIntoView();

            // Strip the class so the CSS pulse animation doesn't linger if the
            // user switches back to the Config tab after the tab switch.
            spotlit.Classes.Remove("spotlit");

            // Background-priority no-op posted after the scroll; it only queues an empty callback
            // behind pending layout work.
            Dispatcher.UIThread.Post(() => { }, DispatcherPriority.Background);
        }, DispatcherPriority.Background);
    }
}
