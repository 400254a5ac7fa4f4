using System.Linq;
using System.Reflection;
using RALBENOR.Data;
using RALBENOR.Utils.Devices;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.ProManaged.FirmwareConverters;

namespace RALBENOR.Utils.Devices.Firmwares;

/// <summary>
/// Catalogues the DIN Pixie firmware images that can be uploaded to a recognised device.
/// </summary>
/// <remarks>
/// Embedded firmware images must be added to the project file as EmbeddedResource items in
/// the form:
/// <code>
///   &lt;EmbeddedResource Include="Assets\Firmwares\din-pixie-2\din-pixie-v3-0.bin"/&gt;
/// </code>
/// </remarks>
public static class DinPixieFirmwareReleases
{
    /// <summary>
    /// The resource name is the default namespace plus the folder path with dots, and the folder
    /// "din-pixie-2" appears as "din_pixie_2"; a renamed folder or file changes this string.
    /// </summary>
    private static readonly ResourceFirmwareDescription _latestV2 =
        new("Firmware 3.0", "RALBENOR.Assets.Firmwares.din_pixie_2.din-pixie-v3-0.bin", 3, 0);

    /// <summary>
    /// The newest known release.
    /// </summary>
    public static ResourceFirmwareDescription LatestV2 => _latestV2;

    /// <summary>
    /// The firmware converter for the DIN Pixie device, built directly.
    /// </summary>
    public static IFirmwareConverter Converter(ITimingProvider timingProvider)
        => new OutputDeviceClassificator().GetFirmwareConverter(DeviceType.DinPixieV2, 50, timingProvider);

    /// <summary>
    /// Reads the embedded firmware binary for the given release and returns its bytes.
    /// </summary>
    /// <remarks>
    /// The resource must be embedded in the assembly that defines this type and declared in
    /// the project file as an <c>EmbeddedResource</c>. See the class-level remarks for the
    /// required MSBuild entries.
    /// </remarks>
    public static async Task<byte[]> ReadAsync(ResourceFirmwareDescription release, CancellationToken cancellationToken)
    {
        // Checked before any resource lookup so a null release fails with the argument name rather
        // than inside string interpolation.
        ArgumentNullException.ThrowIfNull(release);

        // Resources are looked up in this type's assembly, so the image must be embedded in the
        // same project.
        Assembly assembly = typeof(DinPixieFirmwareReleases).Assembly;

        // A missing resource yields null, turned here into an exception naming both the resource
        // and the assembly.
        await using var stream = assembly
          .GetManifestResourceStream(release.AddressToFirmwareFile) ?? throw new InvalidOperationException(
                                                                      $"Embedded resource '{release.AddressToFirmwareFile}' not found in '{assembly.GetName().Name}'.");

        // Copying to a memory buffer is needed because a resource stream's length may not be
        // usable for a single read.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);

        return buffer.ToArray();
    }
}
