using System;
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Scenes;
using RALBENOR.Utils;
using System.Threading;

namespace RALBENOR.Rendering.Scenes
{
    /// <summary>
    /// Sine-wave animation backed by an IRhi.
    ///
    /// The scene's identity (pipeline, shaders) is created once per IRhi via the
    /// device's shared resource cache and shared across all instances on the same
    /// device. Each scene instance passes its own 80-byte uniform block as constants
    /// when its draw is recorded.
    /// </summary>
    public sealed class SineWaveRhiScene : IRhiScene, IDisposable
    {
        /// <summary>
        /// Uniform-block layout passed to the sine shaders.
        /// 80 bytes: 8 floats, then two <c>float4</c>s for the colors, then a
        /// <c>float2</c> for resolution, then 8 bytes of pad to round the struct out
        /// to a 16-byte multiple.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 80)]
        private struct SineWaveUniforms
        {
            /// <summary>
            /// The block is 80 bytes: eight floats (32 bytes), two Vector4s (32 bytes), a Vector2
            /// (8 bytes) and two pad floats (8 bytes). The field order must match the shader.
            /// </summary>
            public float Frequency2;
            public float Amplitude2;
            public float Time;
            public float CenterY2;
            public float Thickness4;
            public float EdgeSmoothness5;
            public float Reserved0;
            public float Reserved1;
            /// <summary>
            /// The fourth (w) component is always 0 here, so any alpha the shader reads from these
            /// colours is 0.
            /// </summary>
            public Vector4 ForegroundColor;
            public Vector4 BackgroundColor;
            public Vector2 Resolution;
            public float Reserved2;
            public float Reserved3;
        }

        public string Name => "SineWaveRhiScene";

        private bool _isInitialized;
        public bool IsInitialized
        {
            get => _isInitialized;
            private set => _isInitialized = value;
        }

        private PipelineHandle _pipeline;
        private bool _disposed;
        private long _renderLogCount;

        // Scene-instance animation knobs (each scene owns its own state)
        public byte Frequency { get; set; } = 70;
        public byte Amplitude { get; set; } = 84;
        public byte Speed { get; set; } = 84;
        public byte CenterY { get; set; } = 105;
        public byte Thickness { get; set; } = 74;
        public byte EdgeSmoothness { get; set; } = 9;
        public byte ForegroundRed { get; set; } = 29;
        public byte ForegroundGreen { get; set; } = 29;
        public byte ForegroundBlue { get; set; } = 29;
        public byte BackgroundRed { get; set; } = 0;
        public byte BackgroundGreen { get; set; } = 0;
        public byte BackgroundBlue { get; set; } = 0;

        public void Initialize(IRhi rhi)
        {
            if (rhi is null) throw new ArgumentNullException(nameof(rhi));
            if (_disposed) throw new ObjectDisposedException(nameof(SineWaveRhiScene));
            // A second call returns early, which keeps the cached lookup from running again for
            // this instance.
            if (IsInitialized) return;

            // Pipeline + vertex/fragment shaders are pure identity, so they live in the
            // device-scoped shared resource cache — every SineWaveRhiScene instance on this
            // IRhi reuses the same set.
            var shared = rhi.SharedResources.GetOrCreate(
                typeof(SineWaveRhiScene), static r =>
                {
                    var vs = ShaderLoader.Load(r, ShaderStage.FragmentFullscreen, "Shaders/sine.vert.spv");
                    var fs = ShaderLoader.Load(r, ShaderStage.Fragment, "Shaders/sine.frag.spv");
                    var pipeline = r.CreatePipeline(new PipelineDesc(
                        VertexShader: vs,
                        FragmentShader: fs,
                        ColorFormat: TextureFormat.Bgra8Unorm,
                        DepthFormat: TextureFormat.Depth32Float,
                        Blend: BlendMode.Normal,
                        Depth: default,
                        Cull: CullMode.None,
                        SampleCount: 1));
                    var sampler = r.CreateSampler(new SamplerDesc(
                        FilterMode.Linear, FilterMode.Linear,
                        AddressMode.Repeat, AddressMode.Repeat, AddressMode.Repeat));
                    return new SceneSharedResourceSet(vs, fs, pipeline, sampler);
                });

            _pipeline = shared.Pipeline;

            IsInitialized = true;
        }

        public void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext ctx)
        {
            if (!IsInitialized) return;

            // Time is the sine of a phase, so the shader receives a value that swings between -1
            // and 1 instead of a growing clock. At Speed 255 the phase advances 60π radians per
            // second, which is 30 full cycles.
            var time = (float)Math.Sin((float)(ctx.ElapsedSeconds * 60.0 * (Speed / 255.0) * Math.PI));

            // Resolution is per-target (the drawable attached to this pass) so the
            // shader's UV calculation works under multi-screen viewports. Falls back
            // to a default when the target size is unknown.
            var resolution = new Vector2(
                ctx.TargetWidth > 0 ? ctx.TargetWidth : 1280f,
                ctx.TargetHeight > 0 ? ctx.TargetHeight : 720f);

            var constants = new SineWaveUniforms
            {
                Frequency2 = Frequency,
                Amplitude2 = Amplitude,
                Time = time,
                CenterY2 = CenterY,
                Thickness4 = Thickness,
                EdgeSmoothness5 = EdgeSmoothness,
                Reserved0 = 0,
                Reserved1 = 0,
                ForegroundColor = new Vector4(ForegroundRed, ForegroundGreen, ForegroundBlue, 0),
                BackgroundColor = new Vector4(BackgroundRed, BackgroundGreen, BackgroundBlue, 0),
                Resolution = resolution,
                Reserved2 = 0,
                Reserved3 = 0,
            };

            // First-frame breadcrumb: confirms Render() reaches its draw call and reports
            // the pipeline / drawable / size of the uniform block the encoder should be using.
            // Once-only so it doesn't drown the log during normal playback.
            if (Interlocked.Increment(ref _renderLogCount) == 1)
            {
                ClaudeDebugLog.Write(
                    $"SineWaveRhiScene.Render: first call — pipeline=0x{_pipeline.Id}, " +
                    $"drawable={resolution.X}x{resolution.Y}, sizeof(Constants)={Marshal.SizeOf<SineWaveUniforms>()}");
            }

            // Binding 0 receives the per-draw constants.
            encoder.SetPipeline(_pipeline);
            encoder.SetConstants(0, MemoryMarshal.AsBytes(new System.ReadOnlySpan<SineWaveUniforms>(in constants)));
            encoder.Draw(vertexCount: 3, instanceCount: 1);
        }

        public void DeInitialize(IRhi rhi)
        {
            // The device owns the shared pipeline, so tearing down a single instance must not
            // release it.
            if (!IsInitialized) return;
            IsInitialized = false;
        }

        public void Dispose()
        {
            // Only further Initialize calls are blocked by this flag. There is nothing
            // per-instance to free.
            if (_disposed) return;
            _disposed = true;
        }
    }
}
