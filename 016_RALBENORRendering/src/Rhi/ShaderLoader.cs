/*
 * Loads shader bytecode embedded in this assembly as a manifest resource named after a stem plus a
 * backend-specific extension. Load passes the bytes to the RHI to create a shader, and LoadBytes
 * returns the raw bytes. On the Null backend a missing resource yields an empty array instead of
 * an error; for example, stem "blit" on D3D11 reads "blit.hlsl".
 */
namespace RALBENOR.Rendering.Rhi;

public static class ShaderLoader
{
    public static ShaderHandle Load(IRhi rhi, ShaderStage stage, string stem)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        ArgumentException.ThrowIfNullOrEmpty(stem);

        var ext = ExtensionFor(rhi.BackendKind);
        var resourceName = $"{stem}.{ext}";
        // The Null stand-in takes any bytecode, so shaders missing from this build load empty.
        var bytes = rhi.BackendKind == RhiBackendKind.Null && !HasResource(resourceName)
            ? []
            : ReadBytes(typeof(ShaderLoader).Assembly, resourceName);
        return rhi.CreateShader(stage, bytes);
    }

    public static byte[] LoadBytes(IRhi rhi, string stem)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        ArgumentException.ThrowIfNullOrEmpty(stem);

        var ext = ExtensionFor(rhi.BackendKind);
        if (rhi.BackendKind == RhiBackendKind.Null && !HasResource($"{stem}.{ext}"))
            return [];
        return ReadBytes(typeof(ShaderLoader).Assembly, $"{stem}.{ext}");
    }

    /// <summary>
    /// Null shares the Vulkan extension, so it looks for the same resources. Any other kind throws
    /// before any resource lookup.
    /// </summary>
    public static string ExtensionFor(RhiBackendKind kind) => kind switch
    {
        RhiBackendKind.Vulkan => "spv",
        RhiBackendKind.D3D11  => "hlsl",
        RhiBackendKind.Metal  => "metal",
        RhiBackendKind.Null   => "spv",
        _                     => throw new InvalidOperationException($"Unsupported backend kind {kind} for shader load"),
    };

    private static bool HasResource(string resourceName) =>
        typeof(ShaderLoader).Assembly.GetManifestResourceInfo(resourceName) != null;

    private static byte[] ReadBytes(System.Reflection.Assembly asm, string resourceName)
    {
        // On non-Null backends a missing resource throws here, naming the full resource name.
        using var stream = asm.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Embedded shader not found: " + resourceName);
        // The capacity is taken from the stream length so the copy does not need to regrow the
        // buffer.
        using var ms = new MemoryStream((int)stream.Length);
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
