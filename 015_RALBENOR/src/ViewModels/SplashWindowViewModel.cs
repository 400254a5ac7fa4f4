/*
 * Backs the splash window: it builds an about view model from the shared services and app settings
 * and turns the loading progress service's status message key into localized status text. The key
 * is observed through WhenAnyValue and looked up with FindLocalizedStringOrReturnTheKey, so a
 * missing translation shows the raw key. The result is exposed through an
 * ObservableAsPropertyHelper.
 */
using System.Reactive.Linq;
using RALBENOR.Data;
using RALBENOR.Localization;
using ReactiveUI;

namespace RALBENOR.ViewModels;

public sealed class SplashWindowViewModel : RalbenorBaseViewModel
{
    private readonly RALBENOR.Data.IAppSettings _appSettings;
    private readonly ObservableAsPropertyHelper<string> _statusText;
    private readonly RALBENOR.ViewModels.IAboutControlViewModel _aboutViewModel;
    private readonly RALBENOR.Utils.ILoadingProgressService _loadingProgressService;

    private IAppSettings AppSettings => _appSettings;

    public SplashWindowViewModel(RALBENOR.DependencyInjection.ViewModelServices services) : base(services)
    {
        _appSettings = services.AppSettings;
        _aboutViewModel = new AboutControlViewModel(services, AppSettings);
        _loadingProgressService = services.LoadingProgressService;

        // The observed path starts at the LoadingProgressService property, which reads the field
        // assigned just above.
        _statusText = this.WhenAnyValue(x => x.LoadingProgressService.StatusMessageKey)
            .Select(FindLocalizedStringOrReturnTheKey)
            .ToProperty(this, x => x.StatusText);
    }

    public RALBENOR.ViewModels.IAboutControlViewModel AboutViewModel => _aboutViewModel;

    public RALBENOR.Utils.ILoadingProgressService LoadingProgressService => _loadingProgressService;

    public string StatusText => _statusText.Value;
}
