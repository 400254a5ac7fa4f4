/*
 * Code-behind for a backups view that starts loading backups once its data context is a
 * DinPixieV2Page, and passes a scope taken from the clicked control to the restore and delete
 * actions.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RALBENOR.Localization;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.DinPixieV2;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2BackupsView : UserControl
{
    public DinPixieV2BackupsView() => InitializeComponent();

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other data context, null included, skips the load.
        if (DataContext is not DinPixieV2Page vm) return;
        // The task is discarded rather than awaited, so this returns at once.
        _ = vm.DinPixieV2BackupsLoadAsync();
    }

    private void OnRevertClicked(object? sender, RoutedEventArgs e)
        => DinPixieV2BackupAction.BeginRestore(DinPixieV2BackupActionScope.FromWithin((global::Avalonia.Visual?)sender));

    private void OnDeleteClicked(object? sender, RoutedEventArgs e)
        => _ = DinPixieV2BackupAction.BeginDelete(DinPixieV2BackupActionScope.FromWithin((global::Avalonia.Visual?)sender));
}
