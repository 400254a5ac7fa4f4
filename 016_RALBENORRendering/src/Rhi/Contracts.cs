/*
 * Immutable value-type descriptors for buffers, samplers, depth state, graphics and compute
 * pipelines, and swap chains, with defaults supplied through optional constructor parameters. As
 * record structs they compare by value.
 */
namespace RALBENOR.Rendering.Rhi;

public readonly record struct BufferDesc(
    int SizeBytes,
    BufferUsage Usage,
    bool CpuWritable = false);

public readonly record struct SamplerDesc(
    FilterMode MinFilter = FilterMode.Linear,
    FilterMode MagFilter = FilterMode.Linear,
    AddressMode AddressU = AddressMode.ClampToEdge,
    AddressMode AddressV = AddressMode.ClampToEdge,
    AddressMode AddressW = AddressMode.ClampToEdge);

public readonly record struct DepthState(
    bool TestEnabled,
    bool WriteEnabled,
    CompareFunction Compare = CompareFunction.LessEqual)
{
    /// <summary>
    /// Unlike default(DepthState), these presets take the LessEqual parameter default, whereas
    /// default leaves Compare at the enum's zero value.
    /// </summary>
    public static DepthState Disabled => new(false, false);
    public static DepthState ReadWrite => new(true, true);
    public static DepthState ReadOnly => new(true, false);
}

public readonly record struct PipelineDesc(
    ShaderHandle VertexShader,
    ShaderHandle FragmentShader,
    TextureFormat ColorFormat,
    TextureFormat DepthFormat = TextureFormat.Unknown,
    BlendMode Blend = BlendMode.Opaque,
    DepthState Depth = default,
    CullMode Cull = CullMode.Back,
    int SampleCount = 1)
{
    /// <summary>
    /// Only blend, depth flags, culling and sample count count here; formats, shaders and
    /// Depth.Compare never do, so Depth = DepthState.ReadOnly with everything else default still
    /// yields true.
    /// </summary>
    public bool UsesNonDefaultState =>
        Blend != BlendMode.Opaque ||
        Depth.TestEnabled ||
        Depth.WriteEnabled ||
        Cull != CullMode.Back ||
        SampleCount != 1;
}

public readonly record struct ComputePipelineDesc(
    ShaderHandle ComputeShader);

public readonly record struct SwapChainDesc(
    IntPtr WindowHandle,
    int Width,
    int Height,
    TextureFormat Format,
    int BufferCount = 2,
    string? WindowTitle = null,
    string? OutputId = null);
