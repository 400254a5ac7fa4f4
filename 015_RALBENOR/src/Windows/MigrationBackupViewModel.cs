using RALBENOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Windows;

/// <summary>
/// ViewModel for the migration backup progress dialog.
/// Exposes the backup progress state.
/// </summary>
public sealed partial class MigrationBackupViewModel : ReactiveObject
{
    /// <summary>
    /// Resolved from the app-wide service provider when the view model is built, so App.Services
    /// must already be set; GetRequiredService throws if no ILocalizationViewModel is registered.
    /// </summary>
    private readonly ILocalizationViewModel _localization = App.Services.GetRequiredService<ILocalizationViewModel>();

    /// <summary>
    /// The Reactive attribute has the source generator make public properties that raise change
    /// notifications, which the dialog bindings need.
    /// </summary>
    [Reactive] private bool _isBackingUp;
    [Reactive] private double _progressPercent;
    [Reactive] private string _currentFile;
    [Reactive] private string _resultMessage;
    [Reactive] private bool _hasFailed;

    public ILocalizationViewModel Localization => _localization;
}
