/*
 * Draws a warp starfield using one shared pipeline and a noise lookup texture owned by each
 * instance. Initialize takes the shaders, pipeline and sampler from the rhi's shared set stored
 * under this type, then builds the lookup texture. Render packs the clock, four byte settings and
 * the target size into a 32-byte constant block at slot 0. It then binds the texture with the
 * sampler at fragment slot 1 and draws a full-screen triangle. DeInitialize destroys only the
 * lookup texture, so each Initialize and DeInitialize pair creates and frees one texture.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Uniforms;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

public sealed class StarfieldWarpRhiScene : IRhiScene
{
    private byte _speed = 105;  // Speed
    private byte _force = 110;  // Force
    private byte _complexity = 105;  // Complexity
    private bool _disposed;

    private ShaderHandle _vertexShader;
    private ShaderHandle _pixelShader;
    private PipelineHandle _pipeline;
    private SamplerHandle _sampler;
    /// <summary>
    /// Owned by this instance, unlike the shared handles above. It is created in Initialize and
    /// destroyed in DeInitialize.
    /// </summary>
    private TextureHandle _lookupTexture;
    /// <summary>
    /// Has no initializer, so darkness starts at 0 while the other settings start nonzero.
    /// </summary>
    private byte _backgroundDarkness;

    public string Name => "StarfieldWarp";
    public bool IsInitialized { get; private set; }
    public byte Speed { get => _speed; set => _speed = value; }
    public byte Force { get => _force; set => _force = value; }
    public byte Complexity { get => _complexity; set => _complexity = value; }
    public byte BackgroundDarkness { get => _backgroundDarkness; set => _backgroundDarkness = value; }

    public void Initialize(IRhi rhi)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        if (_disposed) throw new ObjectDisposedException(nameof(StarfieldWarpRhiScene));
        if (IsInitialized) return;

        var shared = rhi.SharedResources.GetOrCreate(typeof(StarfieldWarpRhiScene), CreateSharedResources);
        _vertexShader = shared.Vs;
        _pixelShader = shared.Ps;
        _pipeline = shared.Pipeline;
        _sampler = shared.Sampler;

        // The generated bytes are uploaded as a square Rgba8 texture whose side is
        // StarfieldWarpShader.LookupSize. The generator's output is therefore expected to hold
        // LookupSize × LookupSize pixels of four bytes each.
        var lookup = NoiseGenerator.Generate(122);
        _lookupTexture = rhi.CreateTexture2DFromBytes(StarfieldWarpShader.LookupSize, StarfieldWarpShader.LookupSize,
            TextureFormat.Rgba8, lookup);

        ClaudeDebugLog.Write(
            $"starfield-warp-init vsShader={_vertexShader.Id} psShader={_pixelShader.Id} pipeline={_pipeline.Id} sampler={_sampler.Id} lookup={_lookupTexture.Id} uniformSize={Marshal.SizeOf<StarfieldConstants>()}");

        // Set last, so if shader loading or texture creation throws, the scene stays uninitialized
        // and a later call tries again.
        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // This clock has no 1.3 factor. Speed 105 gives 105/201 ≈ 0.522, so ten seconds at a time
        // scale of 1 become about 5.22. Speed 0 freezes the clock.
        var time = (float)(ctx.ElapsedSeconds * RalbenorEnvironment.TimeScale * (Speed / 201f));
        var uniforms = new StarfieldConstants
        {
            Time = time,
            Speed11 = Speed,
            Force6 = Force,
            Complexity6 = Complexity,
            BackgroundDarkness5 = BackgroundDarkness,
            Reserved = 1f,
            Resolution = new System.Numerics.Vector2(
                ctx.TargetWidth > 0 ? ctx.TargetWidth : RalbenorConstants.DefaultRenderWidth,
                ctx.TargetHeight > 0 ? ctx.TargetHeight : RalbenorConstants.DefaultRenderHeight),
        };

        encoder.SetPipeline(_pipeline);
        encoder.SetConstants(0,
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<StarfieldConstants>(in uniforms)));
        // Binds the per-instance lookup texture at fragment slot 1 with the shared sampler. The
        // constants above occupy slot 0.
        encoder.SetFragmentTexture(1, _lookupTexture, _sampler);
        encoder.Draw(RenderingConstants.FullscreenTriangleVertices, RenderingConstants.SingleInstance);
    }

    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        // Frees only the per-instance texture and leaves the shared handles cached. The field
        // keeps the old handle until the next Initialize replaces it.
        rhi.Destroy(_lookupTexture);
        IsInitialized = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
    }

    /// <summary>
    /// Six floats (24 bytes) plus Resolution (8 bytes) fill exactly the declared 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
    private struct StarfieldConstants
    {
        public float Time;
        public float Speed11;
        public float Force6;
        public float Complexity6;
        public float BackgroundDarkness5;
        public float Reserved;
        public System.Numerics.Vector2 Resolution;
    }

    private static SceneSharedResourceSet CreateSharedResources(IRhi rhi)
    {
        var vs = ShaderLoader.Load(rhi, ShaderStage.Vertex, $"{StarfieldWarpShader.Folder}/{StarfieldWarpShader.VertexPath}");
        var ps = ShaderLoader.Load(rhi, ShaderStage.Fragment, $"{StarfieldWarpShader.Folder}/{StarfieldWarpShader.FragmentPath}");
        var pipeline = rhi.CreatePipeline(new PipelineDesc(
            vs, ps,
            TextureFormat.Rgba8, TextureFormat.None,
            BlendMode.Opaque, default(DepthState),
            CullMode.None, 1));
        // Clamps the first two axes so lookups at the texture edge do not wrap to the opposite
        // side. The third axis repeats.
        var sampler = rhi.CreateSampler(new SamplerDesc(
            FilterMode.Linear, FilterMode.Linear,
            AddressMode.ClampToEdge, AddressMode.ClampToEdge, AddressMode.Repeat));
        return new SceneSharedResourceSet(vs, ps, pipeline, sampler);
    }
}
