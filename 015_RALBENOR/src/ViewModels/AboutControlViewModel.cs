/*
 * Builds the about screen's view state. The constructor checks and stores the app settings, copies
 * the version number, resolves three localized texts once, and then sets the reactive banner flag
 * from the license gate. Calling the update method later refreshes that flag.
 */
using System;
using RALBENOR.Data;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;

public sealed partial class AboutControlViewModel
    : RalbenorBaseViewModel, IAboutControlViewModel
{
    /// <summary>
    /// [Reactive] generates a public property that raises change notifications, so setting it
    /// updates any bound view.
    /// </summary>
    [Reactive]
    private bool _showThomasEditionBanner;

    private IAppSettings AppSettings { get; }

    public string AppVersion { get; }

    /// <summary>The website button's text and the links' tooltips, from their localization keys.</summary>
    public sealed record PlainTexts(string WebsiteText, string InstagramTooltip, string FacebookTooltip);

    public PlainTexts RALBENORVersionPlainText { get; }

    /// <summary>The bar above the copyright line: the code holds no text for it.</summary>
    public string CopyrightText => string.Empty;

    public AboutControlViewModel(ViewModelServices services, IAppSettings appSettings)
        : base(services)
    {
        AppSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));

        AppVersion = AppSettings.ApplicationVersionNumber;
        // These texts are resolved once here and are get-only, so a later language change does not
        // reach them.
        RALBENORVersionPlainText = new(FindLocalizedStringOrReturnTheKey(ConstStrings.Website),
            FindLocalizedStringOrReturnTheKey(ConstStrings.Instagram), FindLocalizedStringOrReturnTheKey(ConstStrings.Facebook));

        UpdateShowPelladexEditionBanner();
    }

    /// <summary>
    /// Can be called again to re-read the gate. Each call writes a log line before it sets the
    /// flag.
    /// </summary>
    public void UpdateShowPelladexEditionBanner()
    {
        bool show = Services.LicenseGate.ShowPelladexBanner;
        Utils.ClaudeDebugLog.Write($"  [GateCheck] ShowPelladexBanner={show} caller=AboutControl");
        ShowThomasEditionBanner = show;
    }
}
