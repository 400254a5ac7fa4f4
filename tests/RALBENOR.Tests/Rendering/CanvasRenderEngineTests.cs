/*
 * Drives a CanvasRenderEngine frame by frame with a manual loop driver on the null render device,
 * and checks what reaches its outputs. Every test shares one engine, built and initialized in the
 * constructor and started only after its canvases and outputs are set up. Step advances the loop
 * by whole 1/60 s frames, so frame counts, elapsed time and snapshot numbers are exact.
 * RecordingOutput stores each surface it receives, so tests can read sizes and alpha per frame.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Animation;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Rhi.Null;
using RALBENOR.Rendering.Scenes;
using RALBENOR.Rendering.Sources.Rhi;
using Xunit;

namespace RALBENOR.Tests.Rendering;

public sealed class CanvasRenderEngineTests : IDisposable
{
    private readonly RhiEngine _rhiEngine = new();
    /// <summary>
    /// Frames run only when Step is called, never on a timer.
    /// </summary>
    private readonly ManualRenderLoopDriver _driver = new();
    private readonly CanvasRenderEngine _engine;

    public CanvasRenderEngineTests()
    {
        _engine = new CanvasRenderEngine(_rhiEngine, NullLogger.Instance, _driver);
        // Initialize must run before Start: Engine_rejects_misuse shows that Start on an
        // uninitialized engine throws.
        _engine.Initialize();
    }

    public void Dispose()
    {
        // The engine is disposed before the RhiEngine it draws with.
        _engine.Dispose();
        _rhiEngine.Dispose();
    }

    private static RenderConfiguration Config => new() { Width = 800, Height = 600 };

    private static RhiSceneContentSource Plasma() => new("scene-1", new PlasmaRhiScene());

    private void Step(int frames)
    {
        // Each step must report that a frame ran, otherwise the test fails at that step.
        for (int i = 0; i < frames; i++)
            Assert.True(_driver.Step(1.0 / 60));
    }

    /// <summary>
    /// Three frames draw the scene once each and hand each frame's surface to the single output.
    /// </summary>
    [Fact]
    public async Task Render_loop_draws_the_scene_and_hands_each_frame_to_the_outputs()
    {
        var source = Plasma();
        CanvasRenderState canvas = await _engine.AddCanvasAsync("c1", "Canvas 1", Config, source);
        var output = new RecordingOutput("out");
        canvas.AddOutput(output);
        _engine.Start();

        Step(3);

        // Without the native renderer the program runs on the Null stand-in device.
        var rhi = Assert.IsType<NullRhi>(_rhiEngine.Rhi);
        Assert.Equal(3, output.Surfaces.Count);
        Assert.All(output.Surfaces, s => Assert.True(s.Target.IsValid));
        Assert.Equal((800, 600), (output.Surfaces[0].Width, output.Surfaces[0].Height));
        Assert.True(source.Scene.IsInitialized);
        // Three steps of 1/60 s give the source 3/60 = 0.05 s of elapsed time, compared to six
        // decimals.
        Assert.Equal(3 / 60.0, source.ElapsedTime, 6);
        // At least one draw call per frame over the three frames.
        Assert.True(rhi.Stats.DrawCalls >= 3);
        Assert.Equal(3, _engine.FrameCount);
    }

    /// <summary>
    /// The render size is the per-axis maximum of the outputs' requests, capped by the canvas
    /// configuration of 800 by 600.
    /// </summary>
    [Fact]
    public async Task Canvas_renders_at_the_largest_size_its_outputs_ask_for_within_its_configuration()
    {
        CanvasRenderState canvas = await _engine.AddCanvasAsync("c1", "Canvas 1", Config, Plasma());
        var small = new RecordingOutput("small", 320, 200);
        var huge = new RecordingOutput("huge", 4000, 100);
        canvas.AddOutput(small);
        _engine.Start();

        // The request takes effect on the next frame, which is why one step follows it before the
        // size is read.
        canvas.RequestResolutionOptimization();
        Step(1);
        Assert.Equal((320, 200), (small.Surfaces[^1].Width, small.Surfaces[^1].Height));

        canvas.AddOutput(huge);
        canvas.RequestResolutionOptimization();
        Step(1);
        // Worked case: width max(320, 4000) = 4000 is capped to 800, and height max(200, 100) =
        // 200 is kept, giving 800 by 200.
        Assert.Equal((800, 200), (huge.Surfaces[^1].Width, huge.Surfaces[^1].Height));
    }

    [Fact]
    public async Task Alpha_fade_runs_over_frames_and_reaches_the_outputs()
    {
        CanvasRenderState canvas = await _engine.AddCanvasAsync("c1", "Canvas 1", Config, Plasma());
        var output = new RecordingOutput("out");
        canvas.AddOutput(output);
        bool completed = false;
        await _engine.ApplyTransitionPlanAsync("c1",
            CanvasTransitionPlanner.ForAlphaFade(canvas, 0.0, 0.05, () => completed = true));
        _engine.Start();

        // The transition counts as in flight as soon as the plan is applied, before any frame has
        // run.
        Assert.True(_engine.IsTransitionInFlight("c1"));
        Step(10);

        Assert.False(_engine.IsTransitionInFlight("c1"));
        Assert.True(completed);
        // The last surface consumed carries alpha 0.0, the end value of the fade, and the
        // completion callback has run.
        Assert.Equal(0.0, output.Surfaces[^1].Alpha, 6);
    }

    [Fact]
    public async Task Source_change_between_frames_disposes_the_replaced_source()
    {
        var first = Plasma();
        CanvasRenderState canvas = await _engine.AddCanvasAsync("c1", "Canvas 1", Config, first);
        _engine.Start();
        var second = new RhiSceneContentSource("scene-2", new NoiseLavaRhiScene());

        // The change is queued for the render loop, so its task stays incomplete until a frame is
        // stepped.
        Task change = _engine.QueueSourceChangeAsync(canvas, second);
        Assert.False(change.IsCompleted);
        Step(1);
        await change;

        Assert.Same(second, canvas.Source);
        // The replaced source's state channel is empty and completed, which the test takes as that
        // source having been disposed.
        Assert.False(first.StateChanged.TryRead(out _));
        Assert.True(first.StateChanged.Completion.IsCompleted);
        Assert.True(second.Scene.IsInitialized);
    }

    [Fact]
    public async Task Merge_commits_one_snapshot_a_frame_over_the_pixel_index()
    {
        // A pixel index of five LEDs, all left at default values.
        _engine.SetPixelIndex(new LedPixelStore { Pixels = new LedPixelData[5], Count = 5 });
        await _engine.AddCanvasAsync("c1", "Canvas 1", Config, Plasma());
        _engine.Start();

        Step(2);

        LedMergeOutputSnapshot snapshot = _engine.MergeEngine.GetOutputSnapshot();
        Assert.Equal(5, snapshot.Count);
        // Two steps give frame number 2: one snapshot is committed per frame.
        Assert.Equal(2, snapshot.FrameNumber);
    }

    [Fact]
    public async Task A_failing_output_does_not_stop_the_other_outputs()
    {
        CanvasRenderState canvas = await _engine.AddCanvasAsync("c1", "Canvas 1", Config, Plasma());
        // This output throws on every surface it is given; the good output added after it must
        // still receive both frames.
        canvas.AddOutput(new RecordingOutput("bad") { Throw = true });
        var good = new RecordingOutput("good");
        canvas.AddOutput(good);
        _engine.Start();

        Step(2);

        Assert.Equal(2, good.Surfaces.Count);
    }

    [Fact]
    public async Task Engine_rejects_misuse()
    {
        // A second engine that is never initialized, so Start refuses it.
        var fresh = new CanvasRenderEngine(_rhiEngine, NullLogger.Instance, new ManualRenderLoopDriver());
        Assert.Throws<InvalidOperationException>(fresh.Start);

        await _engine.AddCanvasAsync("c1", "Canvas 1", Config);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.AddCanvasAsync("c1", "Again", Config));
        // A transition plan for an unknown canvas id throws, while the lookup below returns null
        // for the same kind of id.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _engine.ApplyTransitionPlanAsync("missing", new TransitionPlan([])));
        Assert.Null(await _engine.GetCanvasRenderStateAsync("missing"));

        _engine.Dispose();
        // After Dispose, adding a canvas throws ObjectDisposedException rather than
        // InvalidOperationException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => _engine.AddCanvasAsync("c2", "Late", Config));
    }

    /// <summary>
    /// A test output that records every surface it consumes and can be set to throw; a width and
    /// height of 0 leave the output without a size request.
    /// </summary>
    private sealed class RecordingOutput(string id, int width = 0, int height = 0) : IOutputTarget
    {
        public List<(TextureHandle Target, int Width, int Height, double Alpha)> Surfaces { get; } = new();
        public bool Throw { get; init; }
        public string Id => id;
        public OutputType Type => OutputType.Internal;
        public bool IsActive => true;
        public bool IsVisible => true;
        public int Priority => 0;
        public int RequestedWidth => width;
        public int RequestedHeight => height;
        public bool MergeAllCanvases => false;
        public (int Width, int Height) MergedCanvasRenderFloor => (0, 0);
        public void Initialize() { }

        public void ConsumeSurface(ICanvasSurface surface)
        {
            if (Throw)
                throw new InvalidOperationException("output failed");
            // Keeps the target handle, size and alpha of each surface in arrival order; tests read
            // the latest frame with [^1].
            Surfaces.Add((surface.RhiRt, surface.Width, surface.Height, surface.Alpha));
        }

        public void Dispose() { }
    }
}
