/*
 * Dialog that runs a migration backup of a shows folder, shows its progress, then closes and
 * leaves either Result or UserDeclined for the caller to read. OnAccept runs the service and
 * always closes afterwards, while the close button works only when no backup is running.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Migration;
using Sentry;
using System;
using System.Threading;

namespace RALBENOR.Windows;

public partial class MigrationBackupWindow : Window
{
  private readonly MigrationBackupViewModel _vm = new();
  private readonly IMigrationBackupService _backupService;
  private readonly string _showsFolder;

  public MigrationBackupResult? Result { get; private set; }
  public bool UserDeclined { get; private set; }

  public MigrationBackupWindow( IMigrationBackupService service, string showsFolder )
  {
    Breadcrumbs.Drop( "UI", "MigrationBackup.Ctor.Start" );
    _backupService = service;
    _showsFolder = showsFolder;
    InitializeComponent();
    DataContext = _vm;
    Opened += ( _, _ ) => Breadcrumbs.Drop( "UI", "MigrationBackup.Opened" );
    Activated += ( _, _ ) => Breadcrumbs.Drop( "UI", "MigrationBackup.Activated" );
    Closed += ( _, _ ) => Breadcrumbs.Drop( "UI", "MigrationBackup.Closed" );
    Breadcrumbs.Drop( "UI", "MigrationBackup.Ctor.Done" );
  }

  private void InitializeComponent()
  {
    AvaloniaXamlLoader.Load( this );
    var closeButton = this.FindControl<RalbenorButton>( "CloseButton" );
    if (closeButton != null)
      closeButton.Click += OnClose;
    var dragRegion = this.FindControl<Border>( "HeaderDragRegion" );
    if (dragRegion != null)
      dragRegion.PointerPressed += ( _, e ) =>
      {
        if (e.GetCurrentPoint( this ).Properties.IsLeftButtonPressed)
          BeginMoveDrag( e );
      };
  }

  private async void OnAccept( object? sender, RoutedEventArgs e )
  {
    Breadcrumbs.Drop( "UI", "MigrationBackup.Start" );
    _vm.IsBackingUp = true;
    // Progress<T> captures the current synchronization context here, so OnProgress updates reach
    // the view model on the UI thread.
    var progress = new Progress<MigrationBackupProgress>( OnProgress );
    try
    {
      this.Result = await _backupService.BackupIfNeededAsync( _showsFolder, progress, CancellationToken.None );
      Breadcrumbs.Drop( "UI", "MigrationBackup.Done", Result?.Outcome.ToString() );
    }
    catch (Exception ex)
    {
      // A thrown exception becomes a Failed result carrying its message, so an accepted backup
      // always leaves a Result.
      Breadcrumbs.Drop( "UI", "MigrationBackup.Threw", ex.GetType().Name );
      SentrySdk.CaptureException( ex );
      Result = new MigrationBackupResult( MigrationBackupOutcome.Failed, null, ex.Message );
    }
    finally
    {
      _vm.IsBackingUp = false;
      Close();
    }
  }

    private void OnClose( object? sender, RoutedEventArgs e )
    {
        // Clicks are ignored during a backup, so UserDeclined stays false and the window cannot
        // close mid-backup.
        if (!_vm.IsBackingUp)
        {
            UserDeclined = true;
            Close();
        }
    }

    private void OnProgress( MigrationBackupProgress p )
  {
    // This guards against division by zero. With 3 of 12 files processed, the percent is 25.0.
    if (p.TotalFiles > 0)
      _vm.ProgressPercent = 100.0 * p.FilesProcessed / p.TotalFiles;
    _vm.CurrentFile = p.CurrentFile;
  }
}
