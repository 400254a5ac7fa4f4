namespace RALBENOR.Data.Services;

/// <summary>
/// Each value maps to its own message in the deployment flow. UserDeclined and InUse are outcomes
/// the user can retry.
/// </summary>
public enum VstDeployResult { Success, UserDeclined, InUse, Failed, NoBundledPlugins }

public interface IVstDeploymentService
{
    // The single source ID the bundled plugins are registered under. Read by startup the update flow to
    // decide whether a fresh deployment is needed - kept abstract so a future update can change the value
    // without seeding anything else in the app
    string BundledSourceId { get; }

    // Returns true when the slot needs replacing or the installed deployment state no longer matches a
    // bundled plugin. Decided here (not by the caller) so the (Software × channel) bundle lookup and the
    // (GetFullVersion || DeployedSourceId) predicate live in exactly one place
    bool IsDeploymentNeeded();

    /// <summary>
    /// Installs the bundled plug-ins and reports how that ended.
    /// </summary>
    Task<VstDeployResult> InstallAsync();
}
