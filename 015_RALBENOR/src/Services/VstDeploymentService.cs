/*
 * Decides whether the plug-ins bundled beside the application must be copied into the system
 * plug-in folders, and copies them. The check and the install both hash the bundled VST3 first,
 * and a null hash stops either one. Install places the VST3 first. On macOS it then places the AU,
 * but only after the VST3 succeeded. The marker holding both hashes is written only when every
 * placement succeeded, so a failed or in-use copy leaves the old marker and the next check reports
 * deployment needed again.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.PluginInstall;
using Serilog;

namespace RALBENOR.Services;

/// <summary>
/// Deploys the VST3 (and on macOS the AU) plug-ins shipped beside the application into the
/// system's plug-in folders. A marker file records the hashes of what was deployed; deployment
/// is needed when the shipped plug-ins' hashes differ from it.
/// </summary>
public sealed class VstDeploymentService : IVstDeploymentService
{
    private readonly string _bundleRoot;
    private readonly string _vst3Folder;
    private readonly string _auFolder;
    private readonly string _markerPath;

    public VstDeploymentService()
        : this(AppContext.BaseDirectory, AppConstraints.Vst3PluginFolder, AppConstraints.MacAuPluginFolder, AppConstraints.VstDeploymentMarkerPath)
    {
    }

    /// <summary>
    /// Takes all four paths as given, so the bundle, target folders and marker can point somewhere
    /// other than the AppConstraints defaults.
    /// </summary>
    internal VstDeploymentService(string bundleRoot, string vst3Folder, string auFolder, string markerPath)
    {
        _bundleRoot = bundleRoot;
        _vst3Folder = vst3Folder;
        _auFolder = auFolder;
        _markerPath = markerPath;
    }

    private static string Vst3Name => OperatingSystem.IsMacOS() ? AppConstraints.MacVst3BundleName : AppConstraints.Vst3BundleName;

    private string Vst3Source => Path.Combine(_bundleRoot, Vst3Name);

    /// <summary>
    /// Null on every platform but macOS, which makes both the check and Install leave the AU out
    /// entirely.
    /// </summary>
    private string? AuSource => OperatingSystem.IsMacOS() ? Path.Combine(_bundleRoot, AppConstraints.MacAuBundleName) : null;

    /// <summary>
    /// The source id shipped beside the plug-ins; null when no plug-in is bundled.
    /// </summary>
    public string BundledSourceId
    {
        get
        {
            var path = Path.Combine(_bundleRoot, AppConstraints.VstSourceIdFileName);
            // The null! puts a null through the non-nullable signature, so callers receive null
            // whenever the source id file is absent.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null!;
        }
    }

    public bool IsDeploymentNeeded()
    {
        var vst3Hash = VstDeploymentHasher.ComputeBundleHash(Vst3Source);
        // Nothing bundled, nothing to deploy.
        if (vst3Hash is null)
            return false;
        // On macOS a missing AU bundle hashes to whatever ComputeBundleHash returns for it, and
        // that value goes to the comparison with the marker.
        var auHash = AuSource is null ? null : VstDeploymentHasher.ComputeBundleHash(AuSource);
        return VstDeploymentHasher.IsDeploymentNeeded(vst3Hash, auHash, VstDeploymentHasher.ReadMarker(_markerPath));
    }

    public Task<VstDeployResult> InstallAsync() => Task.Run(Install);

    private VstDeployResult Install()
    {
        var vst3Hash = VstDeploymentHasher.ComputeBundleHash(Vst3Source);
        if (vst3Hash is null)
            return VstDeployResult.NoBundledPlugins;

        var result = PlaceFile(Vst3Source, Path.Combine(_vst3Folder, Vst3Name));
        string? auHash = null;
        // The AU is tried only when the VST3 landed and its bundle exists; otherwise auHash stays
        // null and the marker records no AU.
        if (result == VstDeployResult.Success && AuSource is { } au && File.Exists(au))
        {
            auHash = VstDeploymentHasher.ComputeBundleHash(au);
            result = PlaceFile(au, Path.Combine(_auFolder, AppConstraints.MacAuBundleName));
        }
        if (result != VstDeployResult.Success)
            return result;

        VstDeploymentHasher.WriteMarker(_markerPath, new VstDeploymentMarker { SchemaVersion = 2, Vst3Hash = vst3Hash, AuHash = auHash });
        return VstDeployResult.Success;
    }

    private static VstDeployResult PlaceFile(string source, string target)
    {
        // PluginBundle.Install is given a staging callback: it copies the source into the supplied
        // work folder under the name "new" and returns that staged path.
        var outcome = PluginBundle.Install(target, work =>
        {
            var staged = Path.Combine(work, "new");
            File.Copy(source, staged);
            return staged;
        });
        if (outcome.Error is not null)
            Log.Warning("VST plug-in deployment to {Target}: {Outcome} {Error}", target, outcome.Outcome, outcome.Error);
        // Every outcome other than Installed and InUse collapses to Failed, so callers only ever
        // see three results.
        return outcome.Outcome switch
        {
            PluginInstallOutcome.Installed => VstDeployResult.Success,
            PluginInstallOutcome.InUse => VstDeployResult.InUse,
            _ => VstDeployResult.Failed,
        };
    }
}
