namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Usage mode for a storage buffer that is consumed by a compute shader.
/// </summary>
public enum StorageBufferUsage
{
    /// <summary>Shader may both read and write — e.g. a compute shader output.</summary>
    ShaderReadWrite,

    /// <summary>Shader may only read — e.g. a mapping or appearance input buffer.</summary>
    ShaderReadOnly,
    /// <summary>Short name of <see cref="ShaderReadOnly"/>.</summary>
    Read = ShaderReadOnly,
    /// <summary>Short name of <see cref="ShaderReadWrite"/>.</summary>
    ReadWrite = ShaderReadWrite,
}
