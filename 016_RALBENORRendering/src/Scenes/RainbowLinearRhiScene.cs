/*
 * Draws an animated gradient with a fullscreen triangle. Public byte properties hold eight RGB
 * colors plus speed, direction, smoothness and zoom, and each Render call packs them into a
 * 160-byte constant block for the fragment shader. Initialize must run first: it gets the shader,
 * pipeline and sampler set the device keeps for this scene type and copies the handles into
 * fields. Render turns elapsed time and Speed into a phase in [0,1), pushes the constants and
 * issues a three-vertex draw. DeInitialize and Dispose only change flags and do not release the
 * shared device objects.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using RALBENOR.Data;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Fullscreen-triangle scene whose fragment shader draws an animated
/// gradient from 8 user-pickable colors, parametrised by direction,
/// gradient smoothness and zoom; the gradient phase is animated by Speed.
/// </summary>
public sealed class RainbowLinearRhiScene : IRhiScene, IDisposable
{
    public string Name => "Radiant Waves (Linear Rainbow)";

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Each channel is a raw 0–255 byte, and any property without an initializer starts at 0.
    /// </summary>
    public byte Color1Red { get; set; } = 29;
    public byte Color1Green { get; set; }
    public byte Color1Blue { get; set; }

    public byte Color2Red { get; set; } = 29;
    public byte Color2Green { get; set; } = 117;
    public byte Color2Blue { get; set; }

    public byte Color3Red { get; set; } = 29;
    public byte Color3Green { get; set; } = 29;
    public byte Color3Blue { get; set; }

    public byte Color4Red { get; set; }
    public byte Color4Green { get; set; } = 29;
    public byte Color4Blue { get; set; }

    public byte Color5Red { get; set; }
    public byte Color5Green { get; set; } = 29;
    public byte Color5Blue { get; set; } = 29;

    public byte Color6Red { get; set; }
    public byte Color6Green { get; set; }
    public byte Color6Blue { get; set; } = 29;

    public byte Color7Red { get; set; } = 117;
    public byte Color7Green { get; set; }
    public byte Color7Blue { get; set; } = 29;

    public byte Color8Red { get; set; } = 29;
    public byte Color8Green { get; set; }
    public byte Color8Blue { get; set; } = 29;

    /// <summary>
    /// Speed 128 is the midpoint where the animation stops; lower values run the phase backwards
    /// and higher values run it forwards (see Render).
    /// </summary>
    [SceneKnob(SnapOnMorph = true)] public byte Speed { get; set; } = 26;
    public byte Direction { get; set; } = 0;
    public byte GradientSmooth { get; set; } = 72;
    public byte Zoom { get; set; } = 84;

    /// <summary>
    /// Set by Dispose; once it is set, Initialize throws.
    /// </summary>
    private bool disposed;

    // Shared per-device VS/FS/pipeline/sampler — these never depend on
    // per-scene state, so they're safe to share across every instance of
    // this scene type.
    private ShaderHandle vs;
    private ShaderHandle fs;
    private PipelineHandle pipeline;
    private SamplerHandle sampler;

    // Counts Render() calls; the first one is logged.
    private long renderCallCount;

    /// <summary>
    /// Eight 16-byte Vector4 slots make exactly 128 bytes, so the explicit Size adds no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 128)]
    private struct PaletteBuffer
    {
        public Vector4 c0, c1, c2, c3, c4, c5, c6, c7;

        /// <summary>
        /// Only indices 0 to 7 are valid; any other index throws.
        /// </summary>
        public Vector4 this[int i] => i switch
        {
            0 => c0, 1 => c1, 2 => c2, 3 => c3, 4 => c4, 5 => c5, 6 => c6, 7 => c7,
            _ => throw new IndexOutOfRangeException()
        };
    }

    // Must match the fragment shader's push-constant layout exactly.
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 160)]
    private struct ShaderConstants
    {
        /// <summary>
        /// Layout: 128 palette bytes, four floats (16), the Vector2 (8) and two pad floats (8), for
        /// 160 bytes in total.
        /// </summary>
        public PaletteBuffer Palette;
        public float Direction2;
        public float Phase;
        public float GradientSmooth2;
        public float Zoom5;
        public Vector2 Resolution;
        public float Padding1;
        public float Padding2;
    }

    public void Initialize(IRhi rhi)
    {
        if (rhi is null) throw new ArgumentNullException(nameof(rhi));
        if (disposed) throw new ObjectDisposedException(nameof(RainbowLinearRhiScene));
        // A second call does nothing, so the handles are fetched only once per initialization.
        if (IsInitialized) return;

        // One shader/pipeline/sampler set per device, shared by every instance.
        var shared = rhi.SharedResources.GetOrCreate(typeof(RainbowLinearRhiScene), static r =>
        {
            var vs = ShaderLoader.Load(r, ShaderStage.Vertex, "Scenes.Generated.Sources.FullscreenTriangle.vs.glsl");
            var fs = ShaderLoader.Load(r, ShaderStage.Fragment, "Scenes.Generated.Sources.RainbowLinear.fs.glsl");
            // No depth target and no blending, with back-face culling.
            var pipeline = r.CreatePipeline(new PipelineDesc(
                VertexShader: vs,
                FragmentShader: fs,
                ColorFormat: TextureFormat.Color,
                DepthFormat: TextureFormat.None,
                Blend: BlendMode.None,
                Depth: default,
                Cull: CullMode.Back,
                1));
            var sampler = r.CreateSampler(new SamplerDesc(
                MinFilter: FilterMode.Linear,
                MagFilter: FilterMode.Linear,
                AddressU: AddressMode.Repeat,
                AddressV: AddressMode.Repeat,
                AddressW: AddressMode.Repeat));
            return new SceneSharedResourceSet(vs, fs, pipeline, sampler);
        });
        vs = shared.Vs;
        // The set's fragment shader is exposed as Ps.
        fs = shared.Ps;
        pipeline = shared.Pipeline;
        sampler = shared.Sampler;

        ClaudeDebugLog.Write(
            $"[Rainbow Linear] Initialize: VS={vs.Id} FS={fs.Id} Pipe={pipeline.Id} Sampler={sampler.Id}; pushConstantsSize={Marshal.SizeOf<ShaderConstants>()}");

        IsInitialized = true;
    }

    public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
    {
        if (!IsInitialized) return;

        // Maps Speed 0..255 onto about -26..+25.8. With the default 26: (26-128)/128*26 =
        // -20.71875, so timeScale = -82.875 and the phase runs backwards.
        var speedMultiplier = (Speed - 128.0) / 128.0 * 26.0;
        var timeScale = 4.0 * speedMultiplier;
        var phase = ctx.ElapsedSeconds * timeScale;
        // Keeps only the fractional part, which is always in [0,1) even for a negative phase
        // (-0.25 becomes 0.75), so the float cast never carries the growing elapsed time.
        var fracTime = (float)(phase - Math.Floor(phase));

        // Falls back to 1280x720 when the target reports zero or a negative size.
        float res = ctx.TargetWidth > 0 ? ctx.TargetWidth : 1280;
        float resY = ctx.TargetHeight > 0 ? ctx.TargetHeight : 720;

        // Colors go in as unnormalized 0–255 values with w = 0, and Direction, GradientSmooth and
        // Zoom go in as their raw byte values.
        var consts = new ShaderConstants
        {
            Palette = new PaletteBuffer
            {
                c0 = new Vector4(Color1Red, Color1Green, Color1Blue, 0f),
                c1 = new Vector4(Color2Red, Color2Green, Color2Blue, 0f),
                c2 = new Vector4(Color3Red, Color3Green, Color3Blue, 0f),
                c3 = new Vector4(Color4Red, Color4Green, Color4Blue, 0f),
                c4 = new Vector4(Color5Red, Color5Green, Color5Blue, 0f),
                c5 = new Vector4(Color6Red, Color6Green, Color6Blue, 0f),
                c6 = new Vector4(Color7Red, Color7Green, Color7Blue, 0f),
                c7 = new Vector4(Color8Red, Color8Green, Color8Blue, 0f),
            },
            Direction2 = Direction,
            Phase = fracTime,
            GradientSmooth2 = GradientSmooth,
            Zoom5 = Zoom,
            Resolution = new Vector2(res, resY),
        };

        // The atomic increment gives exactly one caller n == 1, so only the first render is
        // logged, even when calls overlap.
        var n = Interlocked.Increment(ref renderCallCount);
        if (n == 1)
        {
            ClaudeDebugLog.Write(
                $"[Rainbow Linear] Render#1: pipe={pipeline.Id}, t={ctx.ElapsedSeconds.ToString("F3")} frac={fracTime:F3}, dir={Direction:F3} smooth={GradientSmooth:F3} zoom={Zoom:F3}, res={res}x{resY}, sizeof(Constants)={Marshal.SizeOf<ShaderConstants>()}");
        }

        encoder.SetPipeline(pipeline);
        // Reinterprets the stack copy of the struct as its 160 raw bytes and pushes them to slot
        // 0. The layout must stay byte-identical to the shader's block.
        encoder.SetConstants(0, MemoryMarshal.AsBytes(
            MemoryMarshal.CreateReadOnlySpan(ref consts, 1)));
        // Three vertices and one instance with no vertex buffer bound, so the vertex shader must
        // produce the triangle's corners by itself.
        encoder.Draw(3, 1);
    }

    public void DeInitialize(IRhi rhi)
    {
        if (!IsInitialized) return;
        // The handle fields keep their values. Clearing the flag makes Render return early, and a
        // later Initialize fetches the handles again.
        IsInitialized = false;
        // Per-device shared resources are owned/disposed by SharedResources,
        // not released here.
    }

    public void Dispose()
    {
        if (disposed) return;
        // Only sets the flag. IsInitialized is left unchanged and no handles are released.
        disposed = true;
    }
}
