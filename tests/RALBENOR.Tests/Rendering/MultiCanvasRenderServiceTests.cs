/*
 * Covers MultiCanvasRenderService, which combines canvas rendering, LED sampling into a merge
 * engine, and a preview output that follows the active canvas. LEDs are registered in two steps:
 * SetPixelIndex sets the full index, and PublishCanvasPixels ties that index to a show canvas id,
 * so only canvases created under a published show canvas contribute. Frames advance through a
 * manual driver in steps of 1/60 s. The last tests exercise the preview's deferral rules and the
 * service's lifecycle before initialization and after disposal.
 */
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Outputs;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Rhi.Null;
using RALBENOR.Rendering.Scenes;
using RALBENOR.Rendering.Services;
using RALBENOR.Rendering.Sources.Rhi;
using Xunit;

namespace RALBENOR.Tests.Rendering;

public sealed class MultiCanvasRenderServiceTests : IDisposable
{
    private readonly ManualRenderLoopDriver _driver = new();
    private readonly MultiCanvasRenderService _service;

    public MultiCanvasRenderServiceTests()
    {
        // Only the loop driver is passed, by name; every other dependency keeps the service's
        // default.
        _service = new MultiCanvasRenderService(renderLoopDriver: _driver);
    }

    public void Dispose() => _service.Dispose();

    private static RenderConfiguration Config => new() { Width = 640, Height = 360 };

    private static LedPixelStore Leds(int count)
    {
        var pixels = new LedPixelData[count];
        // LEDs sit at the centres of equal slices along x on the middle line: for a count of 4, x
        // is 0.125, 0.375, 0.625 and 0.875 with y at 0.5.
        for (int i = 0; i < count; i++)
            pixels[i] = new LedPixelData { X = (i + 0.5f) / count, Y = 0.5f, Flags = LedPixelFlags.Visible };
        return new LedPixelStore { Pixels = pixels, Count = count };
    }

    private void Step(int frames)
    {
        for (int i = 0; i < frames; i++)
            Assert.True(_driver.Step(1.0 / 60));
    }

    [Fact]
    public async Task Render_service_samples_the_canvas_at_every_led_into_the_merge()
    {
        await _service.InitializeAsync();
        var showCanvas = Guid.NewGuid();
        LedPixelStore leds = Leds(6);
        _service.SetPixelIndex(leds);
        _service.PublishCanvasPixels(showCanvas, leds);
        // The canvas is created under the show canvas whose LEDs were just published, which is
        // what lets it feed the merge.
        await _service.CreateCanvasRenderingAsync("c1", "Canvas", showCanvas, Config,
            initialSource: new RhiSceneContentSource("scene", new PlasmaRhiScene()));
        _service.Start();

        Step(3);

        var rhi = Assert.IsType<NullRhi>(_service.RhiEngine.Rhi);
        // The LED sampler ran a compute pass over the canvas texture.
        Assert.True(rhi.Stats.DispatchCalls >= 3);
        // The first texture bound to the last compute pass is a valid handle.
        Assert.True(rhi.LastComputeEncoder!.Textures[0].IsValid);
        LedMergeOutputSnapshot snapshot = _service.LedMergeEngine.GetOutputSnapshot();
        Assert.Equal(6, snapshot.Count);
        Assert.Equal(3, snapshot.FrameNumber);
        // Every one of the six LEDs received a contribution from the canvas.
        Assert.All(snapshot.HasContributions.ToArray(), Assert.True);
    }

    [Fact]
    public async Task Removing_one_of_two_canvases_of_a_show_canvas_keeps_the_other_fed()
    {
        await _service.InitializeAsync();
        var showCanvas = Guid.NewGuid();
        LedPixelStore leds = Leds(4);
        _service.SetPixelIndex(leds);
        await _service.CreateCanvasRenderingAsync("c1", "One", showCanvas, Config,
            initialSource: new RhiSceneContentSource("scene", new PlasmaRhiScene()));
        await _service.CreateCanvasRenderingAsync("c2", "Two", showCanvas, Config,
            initialSource: new RhiSceneContentSource("scene", new PlasmaRhiScene()));
        // Both canvases belong to the same show canvas; the LEDs are published after c1 is
        // removed, and all four must still be fed by c2.
        await _service.RemoveCanvasRenderingAsync("c1");
        _service.PublishCanvasPixels(showCanvas, leds);
        _service.Start();

        Step(3);

        Assert.All(_service.LedMergeEngine.GetOutputSnapshot().HasContributions.ToArray(), Assert.True);
    }

    [Fact]
    public async Task Canvas_without_published_leds_contributes_nothing()
    {
        await _service.InitializeAsync();
        _service.SetPixelIndex(Leds(4));
        // The canvas's show canvas id is never published, so the merge still counts all four
        // indexed LEDs but none of them has a contribution.
        await _service.CreateCanvasRenderingAsync("c1", "Canvas", Guid.NewGuid(), Config,
            initialSource: new RhiSceneContentSource("scene", new PlasmaRhiScene()));
        _service.Start();

        Step(3);

        LedMergeOutputSnapshot snapshot = _service.LedMergeEngine.GetOutputSnapshot();
        Assert.Equal(4, snapshot.Count);
        Assert.All(snapshot.HasContributions.ToArray(), Assert.False);
    }

    [Fact]
    public async Task Preview_follows_the_active_canvas_and_switches_to_merge_mode()
    {
        await _service.InitializeAsync();
        // The canvases have no initial source; the first one created becomes the active preview
        // canvas.
        await _service.CreateCanvasRenderingAsync("c1", "One", Guid.NewGuid(), Config);
        await _service.CreateCanvasRenderingAsync("c2", "Two", Guid.NewGuid(), Config);
        AvaloniaPreviewOutput preview = _service.PreviewOutput!;
        Assert.Equal(MultiCanvasRenderService.PreviewOutputId, preview.Id);
        Assert.Equal("c1", _service.ActivePreviewCanvasId);
        CanvasRenderState one = (await _service.GetCanvasRenderStateAsync("c1"))!;
        CanvasRenderState two = (await _service.GetCanvasRenderStateAsync("c2"))!;
        Assert.Contains(preview, one.Outputs);

        // Removing the active canvas moves the preview, and its output entry, to the remaining
        // canvas.
        await _service.RemoveCanvasRenderingAsync("c1");
        Assert.Equal("c2", _service.ActivePreviewCanvasId);
        Assert.Contains(preview, two.Outputs);

        _service.SetPreviewMergeCanvases(true);
        Assert.True(preview.MergeAllCanvases);
        // In merge mode the preview stops being a per-canvas output and is flagged to merge all
        // canvases.
        Assert.DoesNotContain(preview, two.Outputs);
    }

    [Fact]
    public async Task Preview_defers_frames_while_paused_or_detached()
    {
        await _service.InitializeAsync();
        await _service.CreateCanvasRenderingAsync("c1", "One", Guid.NewGuid(), Config);
        AvaloniaPreviewOutput preview = _service.PreviewOutput!;
        CanvasRenderState state = (await _service.GetCanvasRenderStateAsync("c1"))!;
        // A hand-made surface over the canvas's real render target, fed straight to the preview.
        var surface = new Surface(state.RenderTarget);

        // Not attached to a compositor: nothing to present into, and no capture.
        Assert.False(preview.TryConsumeSurface(surface, out bool follows));
        Assert.False(follows);
        // With no compositor the preview refuses the frame, does not report a following frame, and
        // a capture returns null.
        Assert.Null(await preview.CaptureCurrentFrameAsync());

        _service.SetPreviewPaused(true);
        // Paused, it still refuses the frame but now reports true through follows, so the frame
        // counts as deferred rather than dropped.
        Assert.False(preview.TryConsumeSurface(surface, out follows));
        Assert.True(follows);
    }

    [Fact]
    public async Task Service_rules_before_and_after_initialization()
    {
        // Start throws before initialization.
        Assert.Throws<InvalidOperationException>(_service.Start);
        Task create = _service.CreateCanvasRenderingAsync("c1", "One", Guid.NewGuid(), Config);
        // A canvas requested before initialization waits: its task completes only after
        // InitializeAsync.
        Assert.False(create.IsCompleted);

        await _service.InitializeAsync();
        await create;
        // A second canvas with an existing id does not throw; it is ignored and only one canvas id
        // remains.
        await _service.CreateCanvasRenderingAsync("c1", "Duplicate", Guid.NewGuid(), Config);
        Assert.Single(_service.GetCanvasIds());
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.AddOutputTargetAsync("missing", new AvaloniaPreviewOutput { Id = "second" }));
        // An unknown canvas reports the default alpha of 1.0 instead of throwing.
        Assert.Equal(1.0, _service.GetCanvasAlpha("missing"));

        _service.Dispose();
        // After Dispose even InitializeAsync throws ObjectDisposedException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => _service.InitializeAsync());
    }

    /// <summary>
    /// A fixed 640 by 360 surface, matching Config, over a given render target.
    /// </summary>
    private sealed class Surface(TextureHandle target) : ICanvasSurface
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Width => 640;
        public int Height => 360;
        public TextureHandle RhiRt => target;
        public double Alpha { get; set; } = 1.0;
        public void Dispose() { }
    }
}
