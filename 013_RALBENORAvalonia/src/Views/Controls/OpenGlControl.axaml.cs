/*
 * Hosts an OpenGL drawing surface whose current scene can be swapped at runtime and whose frames
 * can be read back as a bitmap or as LED colours. ChangeScene builds a scene from a description
 * and stages it in _nextScene. Each render pass stores the GL interface in _gl, swaps in the
 * staged scene by deinitializing the old one and initializing the new one, then clears the surface
 * and draws when IsPlaying is set. CaptureCurrentFrameAsync raises a flag and waits up to two
 * seconds; the next render pass reads the pixels, turns them into a flipped BGRA bitmap and
 * completes the waiting task. A 256x144 offscreen framebuffer is created and destroyed with the GL
 * context, a background renderer is started in the constructor, and FillPoints samples a pixel
 * buffer at each tracked LED position.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Models;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Utils.OpenGL;
using RALBENOR.Avalonia.Utils.OpenGL.Scenes;
using RALBENOR.Avalonia.Utils.OpenGL.Scenes.IsfScene;
using RALBENOR.Data.Logger;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Defines the <see cref="OpenGlControl" />
/// </summary>
public class OpenGlControl : OpenGlControlBase
{
    /// <summary>
    /// Defines the _backgroundSceneRenderer
    /// </summary>
    private readonly BackgroundSceneRendererSilk _backgroundSceneRenderer;

    /// <summary>
    /// Defines the _nextScene
    /// </summary>
    private IAvaloniaOpenGlScene? _nextScene;

    /// <summary>
    /// Defines the _previousScene
    /// </summary>
    private ISceneDescription? _previousScene;

    /// <summary>
    /// Defines the _renderingErrorLogged
    /// </summary>
    private bool _renderingErrorLogged;

    /// <summary>
    /// Gets the ScaleFactor
    /// </summary>
    public double ScaleFactor { get; set; } = 1;

    /// <summary>
    /// Defines the points that will fill the wanted color
    /// </summary>
    public LedPointWithControl[] PointsToTrackColor { get; set; } = Array.Empty<LedPointWithControl>();

    /// <summary>
    /// Capture requested
    /// </summary>
    private bool _captureRequested;
    /// <summary>
    /// Raw RGBA bytes of the last capture, width*height*4 long; a new array is allocated for every
    /// capture.
    /// </summary>
    private byte[]? _capturedPixels;
    /// <summary>
    /// Completed on the render thread with a bitmap, or with null on failure; the waiting caller
    /// clears it.
    /// </summary>
    private TaskCompletionSource<Bitmap?>? _captureCompletion;
    /// <summary>
    /// 120x90 is used only until CaptureCurrentFrameAsync overwrites the size.
    /// </summary>
    private int _captureWidth = 120;
    private int _captureHeight = 90;

    /// <summary>
    /// Grown but never shrunk, so it may be longer than the frame it currently holds.
    /// </summary>
    private byte[] _pixelsBuffer = Array.Empty<byte>();

    /// <summary>
    /// Gets the Scene
    /// </summary>
    public IOpenGlScene Scene { get; private set; }

    /// <summary>
    /// Gets or sets a value indicating whether IsPlaying
    /// </summary>
    public bool IsPlaying { get; set; }

    /// <summary>
    /// Gets the AvaloniaOpenGlScene
    /// </summary>
    private IAvaloniaOpenGlScene AvaloniaOpenGlScene =>
        Scene is IAvaloniaOpenGlScene glScene
            ? glScene
            : throw new InvalidOperationException("Scene is not IAvaloniaOpenGlScene");

    /// <summary>
    /// True only for a desktop OpenGL profile at 3.3 or above: 3.3 passes the first clause, 4.0
    /// passes the second, and 3.2 or any GLES profile fails.
    /// </summary>
    public bool OpenGlAvailable
    {
        get
        {
            var glVersion = this.GlVersion;
            bool result = glVersion.Type==global::Avalonia.OpenGL.GlProfileType.OpenGL && (glVersion.Major >=3 && glVersion.Minor>=3 || glVersion.Major>=4)   ;
            return result;
        }
    }

    /// <summary>
    /// Defines the Logger
    /// </summary>
    private SerilogLogger Logger { get; } = SerilogLogger.Instance;

    /// <summary>
    /// The width and height of the data last read into _pixelsBuffer; FillPoints uses these rather
    /// than the buffer length.
    /// </summary>
    private int _pixelBufferHeight;
    private int _pixelBufferWidth;
    /// <summary>
    /// The framebuffer and texture ids are created in InitFbo and deleted in DeinitFbo.
    /// </summary>
    private int _fbo;
    private int _fboTexture;
    /// <summary>
    /// Fixed at 256 by 144 and passed to the background renderer.
    /// </summary>
    private readonly int _fboWidth;
    private readonly int _fboHeight;
    /// <summary>
    /// Stays null until the first OnOpenGlRender, so RenderWithCapturedGl called earlier swaps
    /// scenes without initializing or drawing them.
    /// </summary>
    private GlInterface? _gl;

    /// <summary>
    /// Initializes a new instance of the <see cref="OpenGlControl"/> class.
    /// </summary>
    public OpenGlControl()
    {
        Logger.LogInfo("OpenGlControl constructor started");
        // GlVersion is read here only so it can be logged.
        var glVersion = this.GlVersion;
        // A default scene is needed because OnOpenGlInit and the render path go through
        // AvaloniaOpenGlScene, which throws when Scene is not an IAvaloniaOpenGlScene.
        Scene = new LinesScene();
        Logger.LogInfo($"OpenGlControl constructor finished. GlVersion: {glVersion}");

        _fboWidth = 256;
        // 256 * 9 / 16.0 = 144, giving a 16:9 buffer.
        _fboHeight = (int)(_fboWidth * 9 / 16.0);
        var timingProvider = new AvaloniaTimingProvider();
        _backgroundSceneRenderer = new BackgroundSceneRendererSilk(this, _fboWidth, _fboHeight, SerilogLogger.Instance, timingProvider);
        _backgroundSceneRenderer.Start();
    }
    public ISceneDescription? CurrentSceneDescription => _previousScene;
    /// <summary>
    /// The ChangeScene
    /// </summary>
    /// <param name="scene">The scene<see cref="ISceneDescription"/></param>
    public void ChangeScene(ISceneDescription? scene)
    {
        Logger.LogInfo("OpenGlControl ChangeScene started");
        // Only the same instance is skipped; an equal but distinct description rebuilds the scene.
        if (!ReferenceEquals(scene, _previousScene))
        {
            // Arms are tried in order, so enum matches win over the ISF type test, and a null
            // description falls through to the default LinesScene.
            IOpenGlScene newScene = scene switch
            {
                { GlScenesEnum: OpenGlScenesEnum.ColorfulVoronoi } 
                    => new ColorfulVoronoiScene(this.GlVersion),

                { GlScenesEnum: OpenGlScenesEnum.Lines } 
                    => new LinesScene(),
                
                IsfSceneDescription isf 
                    => new IsfScene(this.GlVersion, isf.Isf),

                // ISF scenes flagged by their enum but saved without an ISF description
                { GlScenesEnum: OpenGlScenesEnum.IsfScene or OpenGlScenesEnum.TravellingTheSpace } 
                    => new IsfScene(this.GlVersion, null),
                
                SceneWithFragmentShaderDescription { GlScenesEnum: OpenGlScenesEnum.ShaderToy } shaderScene 
                    => new ShaderToyScene(shaderScene.FragmentShader),

                _ 
                    => new LinesScene(),
            };
            // If the built scene is not an IAvaloniaOpenGlScene, nothing is staged, yet
            // _previousScene still moves, so the same description is not retried.
            _nextScene = newScene as IAvaloniaOpenGlScene;
            _previousScene = scene;
        }
        Logger.LogInfo("OpenGlControl ChangeScene finished");
    }

    /// <summary>
    /// The OnOpenGlInit
    /// </summary>
    /// <param name="gl">The gl<see cref="GlInterface"/></param>
    protected override void OnOpenGlInit(GlInterface gl)
    {
        // The scene is initialized before the framebuffer, so a scene failure stops InitFbo from
        // running.
        base.OnOpenGlInit(gl);
        Logger.LogInfo("OpenGlControl OnOpenGlInit start");
        AvaloniaOpenGlScene.Initialize(gl);

        Logger.LogInfo("OpenGlControl OnOpenGlInit finish");
        InitFbo(gl);
    }

    private unsafe void InitFbo(GlInterface gl)
    {
        int fboId;
        // GenFramebuffers writes the id through a pointer, hence the local and the unsafe context.
        gl.GenFramebuffers(1, &fboId);
        _fbo = fboId;
        gl.BindFramebuffer(GlConsts.GL_FRAMEBUFFER, _fbo);

        int texId;
        gl.GenTextures(1, &texId);
        _fboTexture = texId;
        gl.BindTexture(GlConsts.GL_TEXTURE_2D, _fboTexture);
        // A null data pointer allocates uninitialized RGBA8 storage at the framebuffer size.
        gl.TexImage2D(GlConsts.GL_TEXTURE_2D, 0, GlConsts.GL_RGBA, _fboWidth, _fboHeight, 0, GlConsts.GL_RGBA, GlConsts.GL_UNSIGNED_BYTE, IntPtr.Zero);
        // Nearest filtering keeps sampled texels unblended.
        gl.TexParameteri(GlConsts.GL_TEXTURE_2D, GlConsts.GL_TEXTURE_MIN_FILTER, GlConsts.GL_NEAREST);
        gl.TexParameteri(GlConsts.GL_TEXTURE_2D, GlConsts.GL_TEXTURE_MAG_FILTER, GlConsts.GL_NEAREST);
        gl.FramebufferTexture2D(GlConsts.GL_FRAMEBUFFER, GlConsts.GL_COLOR_ATTACHMENT0, GlConsts.GL_TEXTURE_2D, _fboTexture, 0);
        // An incomplete framebuffer throws out of OnOpenGlInit.
        int status = gl.CheckFramebufferStatus(GlConsts.GL_FRAMEBUFFER);
        if (status != GlConsts.GL_FRAMEBUFFER_COMPLETE)
            throw new Exception("FBO not complete: " + status);
        // Restores binding 0 so later drawing does not go into the offscreen framebuffer.
        gl.BindFramebuffer(GlConsts.GL_FRAMEBUFFER, 0);
    }

    /// <summary>
    /// The OnOpenGlDeinit
    /// </summary>
    /// <param name="gl">The gl<see cref="GlInterface"/></param>
    protected override void OnOpenGlDeinit(GlInterface gl)
    {
        Logger.LogInfo("OpenGlControl OnOpenGlDeinit start");
        // Only the active Scene is deinitialized; a staged _nextScene that was never swapped in is
        // not.
        AvaloniaOpenGlScene.DeInitialize(gl);

        Logger.LogInfo("OpenGlControl OnOpenGlDeinit finish");
        DeinitFbo(gl);
    }

    private unsafe void DeinitFbo(GlInterface gl)
    {
        // The fields are copied to locals because taking a field's address would need a fixed
        // statement.
        int fbo = _fbo;
        int fboTexture = _fboTexture;
        gl.DeleteFramebuffers(1, &fbo);
        gl.DeleteTextures(1, &fboTexture);
    }

    /// <summary>
    /// The OnOpenGlRender
    /// </summary>
    /// <param name="gl">The gl<see cref="GlInterface"/></param>
    /// <param name="fb">The fb<see cref="int"/></param>
    protected override void OnOpenGlRender(GlInterface gl, int fb)
    {
        if (gl is not null)
        {
            // Always store the current GL context
            _gl = gl;


            // Drawing first means any capture below reads the frame just produced in this same
            // pass.
            RenderWithCapturedGl();

            // Handle capture during render if requested
            if (_captureRequested)
            {
                CapturePixelsDuringRender(gl);
            }
        }
    }

    /// <summary>
    /// Captures pixels during the render cycle when GL context is current
    /// </summary>
    private unsafe void CapturePixelsDuringRender(GlInterface gl)
    {
        try
        {

            Logger.LogInfo($"Capturing pixels during render: {_captureWidth}x{_captureHeight}");

            // Four bytes per pixel, e.g. 120x90 gives 43,200 bytes.
            var dataSize = _captureWidth * _captureHeight * 4;
            _capturedPixels = new byte[dataSize];


            fixed (byte* ptr = _capturedPixels)
            {
                // Reads from the bottom-left origin of the framebuffer bound at this point.
                gl.ReadPixels(0, 0, _captureWidth, _captureHeight, GlConsts.GL_RGBA, GlConsts.GL_UNSIGNED_BYTE, ptr);
            }


            // Cleared before completion so that later frames are not captured again.
            _captureRequested = false;
            Logger.LogInfo($"Captured {_capturedPixels.Length} bytes of pixel data");

            // Complete the TaskCompletionSource on the render thread
            if (_captureCompletion != null)
            {
                var bitmap = CreateBitmapFromPixels(_capturedPixels, _captureWidth, _captureHeight);
                _captureCompletion.SetResult(bitmap);
            }
        }
        catch (Exception ex)
        {
            Logger.LogInfo($"Capture during render failed: {ex.Message}");
            _captureCompletion?.SetResult(null);
            _captureRequested = false;
        }
    }

    /// <summary>
    /// Captures the current frame as a bitmap (uses Avalonia's render cycle)
    /// </summary>
    public async Task<Bitmap?> CaptureCurrentFrameAsync(int width, int height)
    {
        try
        {
            Logger.LogInfo($"Async capture requested: {width}x{height}");

            // A new request replaces the stored size and completion source.
            _captureWidth = width;
            _captureHeight = height;
            _captureCompletion = new TaskCompletionSource<Bitmap?>();
            _captureRequested = true;


            // When the control is detached, no frame is requested, so the capture only happens if
            // some render runs anyway; otherwise the timeout returns null.
            if (this.IsAttachedToVisualTree())
            {
                RequestNextFrameRendering();
            }
            var timeoutTask = Task.Delay(2000);

            if (_captureCompletion?.Task is null)
            {
                Logger.LogInfo("Capture completion is null");
                return null;
            }

            // Wait for capture to complete or timeout
            var completedTask = await Task.WhenAny(_captureCompletion.Task, timeoutTask);

            // Clearing the flag on timeout stops a later frame from capturing into an abandoned
            // request.
            if (completedTask == timeoutTask)
            {
                Logger.LogInfo("Capture timed out");
                _captureRequested = false;
                _captureCompletion = null;
                return null;
            }

            var tcs = _captureCompletion;
            if (tcs is null)
            {
                Logger.LogInfo("Capture completion became null");
                return null;
            }

            // The task has already finished here; the result is null when the render-side capture
            // failed.
            var result = await tcs.Task;
            _captureCompletion = null;
            return result;
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            _captureRequested = false;
            _captureCompletion = null;
            return null;
        }
    }


    /// <summary>
    /// Creates a bitmap from captured pixel data
    /// </summary>
    private static unsafe Bitmap? CreateBitmapFromPixels(byte[] pixels, int width, int height)
    {
        try
        {
            // Convert RGBA to BGRA for Avalonia
            for (int i = 0; i < pixels.Length; i += 4)
            {
                (pixels[i + 2], pixels[i]) = (pixels[i], pixels[i + 2]);
            }

            // Flip vertically (OpenGL to Avalonia)
            var flippedPixels = new byte[pixels.Length];
            // GL rows start at the bottom, so with height 90, destination row 0 takes source row
            // 89.
            var rowSize = width * 4;

            for (int y = 0; y < height; y++)
            {
                var srcRow = (height - 1 - y) * rowSize;
                var dstRow = y * rowSize;
                Array.Copy(pixels, srcRow, flippedPixels, dstRow, rowSize);
            }

            // Create bitmap
            fixed (byte* ptr = flippedPixels)
            {
                // The pointer is used only while the array is fixed; the stride is width*4 at 96
                // dpi.
                return new Bitmap(
                    global::Avalonia.Platform.PixelFormat.Bgra8888,
                    global::Avalonia.Platform.AlphaFormat.Premul,
                    (IntPtr)ptr,
                    new global::Avalonia.PixelSize(width, height),
                    new global::Avalonia.Vector(96, 96),
                    rowSize);
            }
        }
        catch (Exception ex)
        {
            SerilogLogger.Instance.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// Renders using the captured GL context directly
    /// </summary>
    public void RenderWithCapturedGl()
    {
        try
        {
            // Taking and clearing _nextScene in one place makes each staged scene get consumed
            // once.
            var gl = _gl;
            var nextScene = _nextScene;
            _nextScene = null;
            if (nextScene is not null)
            {
                if (gl is not null)
                {
                    AvaloniaOpenGlScene.DeInitialize(gl);
                }

                // Resetting the flag lets the new scene's first failure be logged.
                _renderingErrorLogged = false;
                Logger.LogInfo("Next scene: " + nextScene.Scene);
                if (gl is not null)
                {
                    nextScene.Initialize(gl);
                }

                Scene = nextScene;
            }

            if (gl is not null && IsPlaying)
            {
                var bounds = Bounds;
                // Logical bounds are scaled to pixels, e.g. 400x300 at ScaleFactor 1.5 gives
                // 600x450.
                var width = (int)(bounds.Width * ScaleFactor);
                var height = (int)(bounds.Height * ScaleFactor);

                gl.Clear(GlConsts.GL_COLOR_BUFFER_BIT | GlConsts.GL_DEPTH_BUFFER_BIT);
                gl.Viewport(0, 0, width, height);
                // The surface is cleared even when hidden; only the scene draw is skipped.
                if (IsEffectivelyVisible)
                {
                    AvaloniaOpenGlScene.Render(gl, width, height);
                }

            }
        }
        catch (Exception exception)
        {
            // Only the first exception is logged until the next scene swap, so an error repeating
            // every frame logs once.
            if (!_renderingErrorLogged)
            {
                Logger.LogException(exception);
                _renderingErrorLogged = true;
            }
        }
    }
    
    private unsafe void FillPointsColorFromFbo(GlInterface gl, int width, int height)
    {
        try
        {
            // Without tracked points, the readback is skipped entirely.
            if(PointsToTrackColor.Length==0)
                return;
            int dataSize = width * height * 4;
            // Reallocates only when the frame needs more bytes than the buffer holds.
            if (_pixelsBuffer.Length < dataSize)
            {
                _pixelsBuffer = new byte[dataSize];
            }
            _pixelBufferHeight = height;
            _pixelBufferWidth = width;
            fixed (byte* pixelPtr = _pixelsBuffer)
            {
                // Reads whatever framebuffer is currently bound.
                gl.ReadPixels(0, 0, width, height, GlConsts.GL_RGBA, GlConsts.GL_UNSIGNED_BYTE, pixelPtr);
            }
        }
        catch (Exception e)
        {
            Logger.LogException(e);
        }
    }

    public void FillPoints()
    {
        FillPoints(_pixelsBuffer, _pixelBufferWidth, _pixelBufferHeight);
    }

    public void FillPoints(byte[] buffer, int width, int height)
    {
        // An empty buffer means no readback has happened yet.
        if(buffer.Length==0)
            return;
        foreach (var pointWithControl in PointsToTrackColor)
        {
            double relX = pointWithControl.LedPoint.HorizontalRelativeCenter;
            // Vertical position is inverted because buffer rows start at the bottom.
            double relY = 1 - pointWithControl.LedPoint.VerticalRelativeCenter;
            // For example, relX 0.5 with width 256 gives column 128, and relX 1.0 gives 256,
            // clamped to 255.
            int pixelX = Math.Clamp((int)(relX * width), 0, width - 1);
            int pixelY = Math.Clamp((int)(relY * height), 0, height - 1);
            // For example, row 10 and column 128 in a 256-wide buffer give (2560 + 128) * 4 =
            // 10752.
            int index = (pixelY * width + pixelX) * 4;
                
            if (index + 3 < buffer.Length)
            {
                // Maps the RGBA bytes into Color.FromArgb's alpha, red, green, blue order.
                var color = Color.FromArgb(buffer[index + 3], buffer[index], buffer[index + 1], buffer[index + 2]);
                pointWithControl.LedPoint.SetRgb(color);
            }

        }
    }
}
