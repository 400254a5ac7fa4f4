#nullable disable
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RALBENOR.ViewModels.DinPixieV2;
using ReactiveUI;

namespace RALBENOR.Views.DinPixie;

/// <summary>
/// Backups UI for DIN Pixie v2. Hosts the backup list, the +New control and
/// the in-place rename editor.
/// State and behavior come from <see cref="DinPixieV2BackupsViewModel"/>.
/// </summary>
public partial class DinPixieV2BackupsView : UserControl
{
    public DinPixieV2BackupsView()
    {
        InitializeComponent();
    }

    void OnNewBackupClick(object sender, RoutedEventArgs e)
    {
        // Clicks before a matching view model is attached do nothing.
        if (DataContext is not DinPixieV2BackupsViewModel vm)
            return;

        // ReactiveCommand.Execute returns a cold observable, so the command only runs once
        // subscribed; the error handler keeps a failure from being rethrown here.
        _ = vm.AddBackupCommand.Execute().Subscribe(
            _ => { },
            ex => { });
    }
}
