namespace RALBENOR.Services;

/// <summary>
/// What was last deployed: the hashes of the bundled VST3 and AU plug-ins, under the marker
/// schema version (2 is current).
/// </summary>
public sealed class VstDeploymentMarker
{
    public int SchemaVersion { get; set; }
    public string? Vst3Hash { get; set; }
    public string? AuHash { get; set; }
}
