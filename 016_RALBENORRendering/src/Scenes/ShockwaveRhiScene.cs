/*
 * Draws an animated full-screen effect driven by nine byte-valued tuning properties. Initialize
 * takes a pipeline from the device's shared resource cache, keyed by this type, and keeps its
 * handle. Render packs the properties, a scaled time and the target size into a 64-byte constant
 * block, binds it at slot 0 and issues a three-vertex draw. Render does nothing until Initialize
 * has run, and DeInitialize only clears that flag.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Scenes;
using RALBENOR.Utils;

namespace RALBENOR.Rendering.Scenes
{
    public sealed class ShockwaveRhiScene : IRhiScene, IDisposable
    {
        /// <summary>
        /// Field order and the fixed 64-byte size must match the shader's constant block. The eight
        /// floats fill 32 bytes, Color plus BackgroundDarkness fill the next 16, and Resolution
        /// plus two pads fill the last 16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 64)]
        private struct ShockwaveUniforms
        {
            public float Time;
            public float Speed9;
            public float WaveFrequency2;
            public float WaveThickness2;
            public float Intensity3;
            public float ColorMode4;
            public float Reserved0;
            public float Reserved1;
            public Vector3 Color;
            public float BackgroundDarkness4;
            public Vector2 Resolution;
            public float Reserved2;
            public float Reserved3;
        }

        /// <summary>
        /// SceneKnobReflector excludes Name and IsInitialized by name, so only the byte properties
        /// below become knobs, each with the byte default range of 0 to 255.
        /// </summary>
        public string Name => "ShockwaveRhiScene";

        private bool _isInitialized;
        public bool IsInitialized
        {
            get => _isInitialized;
            private set => _isInitialized = value;
        }

        private PipelineHandle _pipeline;
        private bool _disposed;
        private long _renderLogCount;

        /// <summary>
        /// Each byte is passed to the shader as its raw 0-255 value converted to float, with no
        /// normalisation here.
        /// </summary>
        public byte Speed { get; set; } = 84;
        public byte WaveFrequency { get; set; } = 70;
        public byte WaveThickness { get; set; } = 92;
        public byte Intensity { get; set; } = 59;
        public byte ColorMode { get; set; } = 109;
        public byte Red { get; set; } = 105;
        public byte Green { get; set; } = 129;
        public byte Blue { get; set; } = 29;
        public byte BackgroundDarkness { get; set; } = 0;

        public void Initialize(IRhi rhi)
        {
            if (rhi is null) throw new ArgumentNullException(nameof(rhi));
            if (_disposed) throw new ObjectDisposedException(nameof(ShockwaveRhiScene));
            // A repeat call returns before touching the cache, and after Dispose any call throws
            // instead.
            if (IsInitialized) return;

            // See SineWaveRhiScene for why this routes through SharedResources.
            var shared = rhi.SharedResources.GetOrCreate(
                typeof(ShockwaveRhiScene),
                static r =>
                {
                    var vs = ShaderLoader.Load(r, ShaderStage.FragmentFullscreen, "Shaders/shockwave.vert.spv");
                    var fs = ShaderLoader.Load(r, ShaderStage.Fragment, "Shaders/shockwave.frag.spv");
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

            // Speed scales elapsed time. At Speed 84 and 1 second, 1 × 60 × 4 × 84/255 ≈ 79.06,
            // and Speed 0 freezes time at 0.
            var time = (float)(ctx.ElapsedSeconds * 60.0 * 4.0 * (Speed / 255.0));

            // A zero or negative target size falls back to 1280×720, so the shader never receives
            // a zero dimension.
            var resolution = new Vector2(
                ctx.TargetWidth > 0 ? ctx.TargetWidth : 1280f,
                ctx.TargetHeight > 0 ? ctx.TargetHeight : 720f);

            var constants = new ShockwaveUniforms
            {
                Time = time,
                Speed9 = Speed,
                WaveFrequency2 = WaveFrequency,
                WaveThickness2 = WaveThickness,
                Intensity3 = Intensity,
                ColorMode4 = ColorMode,
                Reserved0 = 0,
                Reserved1 = 0,
                Color = new Vector3(Red, Green, Blue),
                BackgroundDarkness4 = BackgroundDarkness,
                Resolution = resolution,
                Reserved2 = 0,
                Reserved3 = 0,
            };

            // First-frame breadcrumb: confirms Render() reaches its draw call. Once-only so
            // it doesn't drown the log during normal playback.
            if (Interlocked.Increment(ref _renderLogCount) == 1)
            {
                ClaudeDebugLog.Write(
                    $"ShockwaveRhiScene.Render: first call — pipeline=0x{_pipeline.Id}, " +
                    $"drawable={resolution.X}x{resolution.Y}, sizeof(Constants)={Marshal.SizeOf<ShockwaveUniforms>()}");
            }

            encoder.SetPipeline(_pipeline);
            // The struct is reinterpreted in place as its 64 bytes and bound at slot 0, after the
            // pipeline is set.
            encoder.SetConstants(0, MemoryMarshal.AsBytes(new System.ReadOnlySpan<ShockwaveUniforms>(in constants)));
            encoder.Draw(vertexCount: 3, instanceCount: 1);
        }

        public void DeInitialize(IRhi rhi)
        {
            // The shared pipeline stays in the device cache, and the next Initialize looks it up
            // again.
            if (!IsInitialized) return;
            IsInitialized = false;
        }

        public void Dispose()
        {
            // Dispose only marks the instance so that Initialize refuses to run again. It releases
            // nothing.
            if (_disposed) return;
            _disposed = true;
        }
    }
}
