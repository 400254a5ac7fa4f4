/*
 * Exercises the multi-canvas render service against the null render device, together with the
 * content source factory, the scene registry, display routing, gobo mip decoding and video
 * sources. Each test gets a new service built over a manual render loop driver, so frames advance
 * only when Step or Pump calls the driver, and Dispose tears the service down after the test. Pump
 * keeps stepping while an awaited call depends on work queued for the render thread. The Quiet and
 * Unused proxies stand in for interfaces a test does not care about, and U32 and Box assemble a
 * small MP4 file in memory.
 */
using System.Reflection;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Decoders.Video;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Outputs;
using RALBENOR.Rendering.Rhi.Null;
using RALBENOR.Rendering.Scenes;
using RALBENOR.Rendering.Services;
using RALBENOR.Rendering.Sources.Pixel;
using RALBENOR.Rendering.Sources.Rhi;
using RALBENOR.Visualiser;
using SkiaSharp;
using Xunit;

namespace RALBENOR.Tests;

public sealed class RenderingTests : IDisposable
{
    /// <summary>
    /// Shared with the service, which renders only when this driver is stepped.
    /// </summary>
    private readonly ManualRenderLoopDriver _driver = new();
    private readonly MultiCanvasRenderService _service;

    public RenderingTests() => _service = new MultiCanvasRenderService(renderLoopDriver: _driver);

    public void Dispose() => _service.Dispose();

    /// <summary>
    /// A new configuration on each read; 320x180 matches the size DisplayOutput requests.
    /// </summary>
    private static RenderConfiguration Config => new() { Width = 320, Height = 180 };

    /// <summary>
    /// Each step advances one 60 Hz frame and fails the test at the first step the driver reports
    /// false.
    /// </summary>
    private void Step(int frames)
    {
        for (int i = 0; i < frames; i++)
            Assert.True(_driver.Step(1.0 / 60));
    }

    // Work queued for the render thread runs on each step of the manual driver.
    private async Task Pump(Task task)
    {
        // Gives up after 1000 steps; the await below then waits without stepping further and
        // rethrows any exception the task ended with.
        for (int i = 0; i < 1000 && !task.IsCompleted; i++)
        {
            _driver.Step(1.0 / 60);
            await Task.Delay(1);
        }

        await task;
    }

    [Fact]
    public async Task Scene_description_becomes_its_registered_scene_and_renders_on_the_null_device()
    {
        // The Quiet proxy answers every logger call with null.
        var factory = new ContentSourceFactory(DispatchProxy.Create<IRalbenorLogger, Quiet>());
        // The registry is keyed by the scene type names the factory looks up.
        Assert.All(RhiSceneRegistry.AvailableNames, n => Assert.True(Enum.TryParse<SceneTypeEnum>(n, out _), n));

        var source = Assert.IsType<RhiSceneContentSource>(factory.CreateContentSource(new SceneVariation(SceneTypeEnum.Kaleidoscope, "Slow")));
        // A scene type with no scene of its own falls back to the Lines scene.
        var fallback = Assert.IsType<RhiSceneContentSource>(factory.CreateContentSource(new SceneVariation(SceneTypeEnum.VideoScene, "Clip")));
        Assert.Equal(("Kaleidoscope", "Lines"), (source.Name, fallback.Name));

        await _service.InitializeAsync();
        await _service.CreateCanvasRenderingAsync("c1", "Canvas", Guid.NewGuid(), Config, initialSource: source);
        _service.Start();
        Step(2);

        var rhi = Assert.IsType<NullRhi>(_service.RhiEngine.Rhi);
        Assert.True(source.Scene.IsInitialized);
        // Two stepped frames must produce at least two draw calls.
        Assert.True(rhi.Stats.DrawCalls >= 2);
    }

    [Fact]
    public void Scene_registry_refuses_unknown_names()
    {
        Assert.False(RhiSceneRegistry.Contains("Neon Orbs"));
        Assert.Null(RhiSceneRegistry.TryCreate("Neon Orbs"));
        var error = Assert.Throws<KeyNotFoundException>(() => RhiSceneRegistry.Create("Neon Orbs"));
        // The thrown message is expected to name a registered scene such as Plasma.
        Assert.Contains("Plasma", error.Message);
    }

    [Fact]
    public async Task Display_routing_attaches_an_output_to_its_canvas_and_a_disabled_routing_removes_it()
    {
        await _service.InitializeAsync();
        Guid canvas = Guid.NewGuid();
        await _service.CreateCanvasRenderingAsync(canvas.ToString(), "Canvas", canvas, Config,
            initialSource: new RhiSceneContentSource("scene", RhiSceneRegistry.Create("Plasma")));
        var made = new List<DisplayOutput>();
        // The config store and mutation dispatcher throw on any call, so this test fails if
        // routing touches them; the factory records each output it makes, and the last delegate
        // reports monitor 0 as the only present monitor.
        using var controller = new DisplayController(_service,
            DispatchProxy.Create<IConfigurationStore, Unused>(), DispatchProxy.Create<IMutationDispatcher, Unused>(),
            r =>
            {
                var output = new DisplayOutput { Id = $"ext-display-{r.Id}", MonitorIndex = r.MonitorIndex, Routing = r };
                made.Add(output);
                return output;
            },
            () => new HashSet<int> { 0 });
        var routing = new DisplayRouting { CanvasId = canvas, MonitorIndex = 0 };
        _service.Start();

        // The second routing targets monitor 2, which is not present, so only the first gets an
        // output.
        await Pump(controller.ApplyRoutingsAsync([routing, routing with { Id = Guid.NewGuid(), MonitorIndex = 2 }]));
        // Counted after the apply, so the two steps below must add exactly 2 frames.
        int before = made[0].Frames;
        Step(2);

        // Only the routing to a present monitor gets an output, and it is fed the routed canvas.
        DisplayOutput shown = Assert.Single(made);
        Assert.Same(shown, controller.ActiveOutputs[routing.Id]);
        Assert.Equal(before + 2, shown.Frames);

        // The copy keeps the same Id, so the controller updates the existing output rather than
        // making a new one.
        var moved = routing with { TargetRect = new NormalizedRect(0, 0, 0.5f, 0.5f) };
        await Pump(controller.ApplyRoutingsAsync([moved]));
        Assert.Same(moved, shown.Routing);
        Assert.Single(made);

        // Disabling the routing removes its output and disposes it.
        await Pump(controller.ApplyRoutingsAsync([moved with { Enabled = false }]));
        Assert.Empty(controller.ActiveOutputs);
        Assert.True(shown.Disposed);
    }

    [Fact]
    public void Gobo_image_decodes_into_a_halving_mip_chain()
    {
        using var bitmap = new SKBitmap(16, 16);
        bitmap.Erase(SKColors.White);
        using var png = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);

        // A 16x16 white PNG cut down to 8x8, then halved to 4x4, 2x2 and 1x1 at 4 bytes a pixel:
        // 256, 64, 16 and 4 bytes.
        byte[][] chain = GoboImageDecoder.DecodeMipChain(png.ToArray(), 8);

        Assert.Equal(new[] { 8 * 8 * 4, 4 * 4 * 4, 2 * 2 * 4, 4 }, chain.Select(l => l.Length));
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, chain[^1]);
        // Bytes that are not an image give null rather than an exception.
        Assert.Null(GoboImageDecoder.DecodeMipChain([1, 2, 3], 8));
        Assert.Throws<ArgumentOutOfRangeException>(() => GoboImageDecoder.DecodeMipChain([], 6));
    }

    [Fact]
    public async Task Video_scene_becomes_a_video_source_opened_by_the_decoder_stand_in_with_frames_of_its_size()
    {
        string path = Path.Combine(Path.GetTempPath(), $"clip-{Guid.NewGuid():N}.mp4");
        // A 64x48 video track of 50 samples over 1200 / 600 = 2 seconds.
        await File.WriteAllBytesAsync(path, [.. Box("ftyp", "isom"u8.ToArray(), U32(512)), .. Box("moov",
            Box("mvhd", new byte[100]),
            Box("trak", Box("tkhd", new byte[76], U32(64 << 16), U32(48 << 16)), Box("mdia",
                Box("mdhd", U32(0), U32(0), U32(0), U32(600), U32(1200), U32(0)),
                Box("hdlr", U32(0), U32(0), "vide"u8.ToArray(), new byte[13]),
                Box("minf", Box("stbl", Box("stsd", U32(0), U32(1), Box("avc1", new byte[78])), Box("stts", U32(0), U32(1), U32(50), U32(24)))))))]);
        var factory = new ContentSourceFactory(DispatchProxy.Create<IRalbenorLogger, Quiet>());
        // The factory turns a video scene description into a VideoSource.
        using var video = Assert.IsType<VideoSource>(factory.CreateContentSource(new VideoSceneDescription(path)));

        await video.InitializeAsync();

        Assert.Equal((64, 48, 2.0, 25.0), (video.Width, video.Height, video.DurationSeconds, video.FramesPerSecond));
        Assert.True(video.FirstFrameReady);
        // Frames come out at 4 bytes a pixel: 64 * 48 * 4 = 12288 bytes.
        Assert.Equal((64, 48, 64 * 48 * 4), (video.GetCurrentFrame().Width, video.GetCurrentFrame().Height, video.GetCurrentFrame().Pixels.Length));
        File.Delete(path);
    }

    [Fact]
    public void Decoded_frame_in_a_three_byte_format_copies_three_bytes_a_pixel()
    {
        byte[] rgb = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];

        // A 2x2 RGB frame is 2 * 2 * 3 = 12 bytes.
        using var frame = DecodedFrame.Create(rgb, 2, 2, PixelFormat.RGB, 0, 0);

        // Pixels may be longer than the frame, so only the first TotalBytes are compared.
        Assert.Equal(rgb, frame.Pixels[..frame.TotalBytes]);
    }

    /// <summary>
    /// Big-endian: 512 becomes 0, 0, 2, 0.
    /// </summary>
    private static byte[] U32(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    /// <summary>
    /// The size field counts its own 4 bytes, the 4-byte type and the content; Box("mvhd", new
    /// byte[100]) is 108 bytes long.
    /// </summary>
    private static byte[] Box(string type, params byte[][] content) =>
        [.. U32((uint)(8 + content.Sum(c => c.Length))), .. System.Text.Encoding.ASCII.GetBytes(type), .. content.SelectMany(c => c)];

    [Fact]
    public async Task Video_source_refuses_a_missing_file_and_one_that_is_not_a_movie_before_decoding()
    {
        // The directory and its files are removed in the finally block even when an assertion
        // fails.
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string text = Path.Combine(dir, "clip.mp4");
            await File.WriteAllTextAsync(text, "not a movie at all");
            // Builds the source directly over a new decoder, without going through the content
            // source factory.
            VideoSource Source(string path) => new(VideoDecoderFactory.Create()) { Id = "video-1", Name = "Clip", FilePath = path };

            using (var missing = Source(Path.Combine(dir, "gone.mp4")))
                await Assert.ThrowsAsync<FileNotFoundException>(missing.InitializeAsync);
            using (var renamed = Source(text))
            {
                // A text file with a video extension is refused by its content, with a message
                // naming it as not a video file.
                var error = await Assert.ThrowsAsync<InvalidDataException>(renamed.InitializeAsync);
                Assert.Contains("Not a video file", error.Message);
            }
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    public class Quiet : DispatchProxy
    {
        /// <summary>
        /// Every call returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => null;
    }

    public class Unused : DispatchProxy
    {
        /// <summary>
        /// Any call throws, naming the method that was called.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException($"{targetMethod?.Name} is not used by routing.");
    }

    /// <summary>
    /// Counts the surfaces it is fed and records disposal, so the tests can check routing without a
    /// real display.
    /// </summary>
    private sealed class DisplayOutput : IPlatformDisplayOutput
    {
        public int Frames;
        public bool Disposed;
        public required string Id { get; init; }
        public OutputType Type => OutputType.ExternalDisplay;
        public bool IsActive => true;
        public bool IsVisible => true;
        public int Priority => 0;
        public int RequestedWidth => 320;
        public int RequestedHeight => 180;
        public bool MergeAllCanvases => false;
        public (int Width, int Height) MergedCanvasRenderFloor => (0, 0);
        public int DisplayWidth { get; set; }
        public int DisplayHeight { get; set; }
        public int MonitorIndex { get; init; }
        public bool IsFullscreen { get; set; }
        /// <summary>
        /// Set by the factory when made and replaced by the controller when an existing routing
        /// changes.
        /// </summary>
        public DisplayRouting Routing { get; set; } = null!;
        public void Initialize() { }
        /// <summary>
        /// Each consumed surface counts as one frame.
        /// </summary>
        public void ConsumeSurface(ICanvasSurface surface) => Frames++;
        public void Show() { }
        public void Hide() { }
        public void Dispose() => Disposed = true;
    }
}
