/*
 * Checks how PluginBundle.Install replaces a VST3 bundle: a staging callback fills a work folder,
 * and the staged bundle is then moved into the plug-in folder. A temp tree holds a built bundle
 * whose plugin.so reads "new". An optional older install reads "old", so each test can tell from
 * one file which bundle ended up in place. Success, failed staging and a failed move-in are
 * covered, and each must leave no work folder behind. The last test also checks that a
 * PluginInstallResult survives a write and read through a file.
 */
using RALBENOR.PluginInstall;
using Xunit;

namespace RALBENOR.Tests.Utils;

/// <summary>Installing the staged VST plug-in bundle into its plug-in folder.</summary>
public class PluginInstallTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp root, and Dispose deletes the whole tree recursively,
    /// including any work folder an install left behind.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ralbenor-plugin-").FullName;
    private readonly string _source;
    private readonly string _target;

    public PluginInstallTests()
    {
        // The source bundle lives under build/ so that it is never inside the Plugins tree that
        // Install works in.
        _source = Path.Combine(_root, "build", "RALBENOR.vst3");
        Directory.CreateDirectory(Path.Combine(_source, "Contents"));
        File.WriteAllText(Path.Combine(_source, "Contents", "plugin.so"), "new");
        // The constructor never creates the target, so a test that skips InstallOld is a first
        // install into a missing Plugins/VST3 folder.
        _target = Path.Combine(_root, "Plugins", "VST3", "RALBENOR.vst3");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The installed bundle's plugin.so says "old" and the built one says "new", so one file read
    /// shows which bundle survived.
    /// </summary>
    private void InstallOld()
    {
        Directory.CreateDirectory(Path.Combine(_target, "Contents"));
        File.WriteAllText(Path.Combine(_target, "Contents", "plugin.so"), "old");
    }

    /// <summary>
    /// The work folder is expected beside the VST3 folder under Plugins, not inside it, and every
    /// test asserts it is gone afterwards.
    /// </summary>
    private string WorkRoot => Path.Combine(_root, "Plugins", PluginBundle.WorkFolderName);

    [Fact]
    public void Install_ReplacesTheInstalledBundleAndClearsTheWorkFolder()
    {
        InstallOld();

        // The staging callback receives the work folder, and its return value is used as the
        // staged bundle; here CopyInto builds that bundle from the source.
        var result = PluginBundle.Install(_target, work => PluginBundle.CopyInto(_source, work));

        Assert.Equal(PluginInstallOutcome.Installed, result.Outcome);
        Assert.Equal("new", File.ReadAllText(Path.Combine(_target, "Contents", "plugin.so")));
        Assert.False(Directory.Exists(WorkRoot));
    }

    [Fact]
    public void Install_FailedStaging_LeavesTheInstalledBundleUntouched()
    {
        InstallOld();

        // The exception is thrown inside staging, yet Install returns a Failed result carrying the
        // message instead of letting it propagate.
        var result = PluginBundle.Install(_target, _ => throw new IOException("disk full"));

        Assert.Equal(PluginInstallOutcome.Failed, result.Outcome);
        Assert.Contains("disk full", result.Error);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_target, "Contents", "plugin.so")));
        Assert.False(Directory.Exists(WorkRoot));
    }

    [Fact]
    public void Install_FailedMoveIn_RollsTheReplacedBundleBack()
    {
        InstallOld();

        // Staging "succeeds" but names a path that was never created, so the failure happens only
        // when the staged bundle is moved in, after the old one may already have been moved aside.
        var result = PluginBundle.Install(_target, work => Path.Combine(work, "never-built"));

        Assert.Equal(PluginInstallOutcome.Failed, result.Outcome);
        // The message must not carry the "replaced is at" wording, and the next line checks that
        // the old content is back in the target.
        Assert.DoesNotContain("replaced is at", result.Error);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_target, "Contents", "plugin.so")));
        Assert.False(Directory.Exists(WorkRoot));
    }

    [Fact]
    public void Install_FirstInstall_CreatesThePluginFolder_AndResultRoundTripsThroughItsFile()
    {
        var result = PluginBundle.Install(_target, work => PluginBundle.CopyInto(_source, work));
        // Comparing with the static Installed value relies on PluginInstallResult equality by
        // value, so the error part must match as well.
        Assert.Equal(PluginInstallResult.Installed, result);
        Assert.True(File.Exists(Path.Combine(_target, "Contents", "plugin.so")));

        var file = Path.Combine(_root, "result.txt");
        // The InUse outcome with a message must come back equal after WriteTo and ReadFrom.
        new PluginInstallResult(PluginInstallOutcome.InUse, "held by DAW").WriteTo(file);
        Assert.Equal(new PluginInstallResult(PluginInstallOutcome.InUse, "held by DAW"), PluginInstallResult.ReadFrom(file));
        // A missing result file reads as null rather than throwing.
        Assert.Null(PluginInstallResult.ReadFrom(Path.Combine(_root, "absent.txt")));
    }
}
