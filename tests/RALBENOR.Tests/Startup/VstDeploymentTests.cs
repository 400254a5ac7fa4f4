using RALBENOR.Data.Services;
using RALBENOR.Services;
using Xunit;

namespace RALBENOR.Tests.Startup;

public class VstDeploymentTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("vstdeploy").FullName;
    private string Bundle => Path.Combine(_root, "app");
    private string Vst3Folder => Path.Combine(_root, "plugins", "VST3");
    private string Marker => Path.Combine(_root, "data", "vst-deployed.json");
    private static string Vst3Name => OperatingSystem.IsMacOS() ? Data.AppConstraints.MacVst3BundleName : Data.AppConstraints.Vst3BundleName;

    private VstDeploymentService Service() => new(Bundle, Vst3Folder, Path.Combine(_root, "plugins", "Components"), Marker);

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Bundled_plugin_is_deployed_once_and_again_after_it_changes()
    {
        Directory.CreateDirectory(Bundle);
        File.WriteAllText(Path.Combine(Bundle, Vst3Name), "plugin v1");
        var service = Service();

        Assert.True(service.IsDeploymentNeeded());
        Assert.Equal(VstDeployResult.Success, await service.InstallAsync());
        Assert.Equal("plugin v1", File.ReadAllText(Path.Combine(Vst3Folder, Vst3Name)));
        Assert.False(service.IsDeploymentNeeded());

        File.WriteAllText(Path.Combine(Bundle, Vst3Name), "plugin v2");
        Assert.True(service.IsDeploymentNeeded());
        Assert.Equal(VstDeployResult.Success, await service.InstallAsync());
        Assert.Equal("plugin v2", File.ReadAllText(Path.Combine(Vst3Folder, Vst3Name)));
    }

    [Fact]
    public async Task Without_a_bundled_plugin_nothing_is_needed_or_installed()
    {
        var service = Service();
        Assert.False(service.IsDeploymentNeeded());
        Assert.Equal(VstDeployResult.NoBundledPlugins, await service.InstallAsync());
        Assert.False(File.Exists(Marker));
    }

    [Fact]
    public void A_marker_of_another_schema_forces_redeployment()
    {
        Directory.CreateDirectory(Bundle);
        File.WriteAllText(Path.Combine(Bundle, Vst3Name), "plugin");
        var hash = VstDeploymentHasher.ComputeBundleHash(Path.Combine(Bundle, Vst3Name))!;
        VstDeploymentHasher.WriteMarker(Marker, new VstDeploymentMarker { SchemaVersion = 1, Vst3Hash = hash });
        Assert.True(Service().IsDeploymentNeeded());
        VstDeploymentHasher.WriteMarker(Marker, new VstDeploymentMarker { SchemaVersion = 2, Vst3Hash = hash });
        Assert.False(Service().IsDeploymentNeeded());
    }
}
