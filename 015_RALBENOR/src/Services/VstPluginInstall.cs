using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.ViewModels;

namespace RALBENOR.Services;

/// <summary>
/// Manual install / repair entry for the VST plugins, used from Settings. Runs the
/// deployment (<see cref="IVstDeploymentService.InstallAsync"/>) and reports the
/// outcome through a notification so the user gets visible feedback.
/// </summary>
public sealed class VstPluginInstall
{
    // -- Fields ----------------------------------------------------------------
    private readonly IVstDeploymentService deployment;
    private readonly INotificationService notifications;
    private readonly IBackgroundWork background;
    private readonly ILocalizationViewModel localization;

    // -- Constructors ----------------------------------------------------------

    public VstPluginInstall(IVstDeploymentService deployment, INotificationService notifications,
        IBackgroundWork background, ILocalizationViewModel localization)
    {
        this.deployment = deployment;
        this.notifications = notifications;
        this.background = background;
        this.localization = localization;
    }

    // -- API -------------------------------------------------------------------

    /// <summary>
    /// Install (or repair) the VST plugins with user-visible feedback: an "Installing…"
    /// notification, then one with the outcome. The deployment runs as background work.
    /// </summary>
    public async Task InstallAsync()
    {
        // Both notifications share one title, so the outcome follows the "Installing…" notice
        // under the same heading.
        string title = Local("SettingsVstPluginsTitle");
        notifications.Notify(title, Local("SettingsVstInstalling"), NotificationLevel.Information);

        // Failed is the starting value, so the error message is shown if the work finishes without
        // assigning a result.
        var result = VstDeployResult.Failed;
        // The result is captured inside the background delegate and read only after the wait
        // completes.
        await background.Run(async () => result = await deployment.InstallAsync());

        // Any result not listed here, including Failed, is reported as an error.
        var (key, level) = result switch
        {
            VstDeployResult.Success    => ("SettingsVstInstalled", NotificationLevel.Success),
            VstDeployResult.UserDeclined => ("SettingsVstCancelled", NotificationLevel.Warning),
            VstDeployResult.InUse      => ("VstPluginInUse", NotificationLevel.Warning),
            VstDeployResult.NoBundledPlugins => ("SettingsVstNoPlugins", NotificationLevel.Warning),
            _                          => ("VstDeployFailed", NotificationLevel.Error),
        };
        // Keys fall back to their own text, so a missing translation still gives a visible
        // message.
        notifications.Notify(title, Local(key), level);
    }

    /// <summary>Current-language string for a localization key, falling back to the key.</summary>
    private string Local(string key) => localization.FindLocalizedStringOrReturnTheKey(key);
}
