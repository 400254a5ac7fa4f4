using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Silk.NET.GLFW;
using Silk.NET.Maths;
using GlfwWindow = Silk.NET.GLFW.WindowHandle;
using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Logger;
using RALBENOR.Avalonia.Utils.OpenGL;

namespace RALBENOR.Avalonia.Utils.OpenGL;

/// <summary>
/// Runs a background Silk.NET OpenGL renderer thread and copies the rasterized frame
/// into a managed byte[] (RGBA8) with bottom-left origin for CPU-side use.
/// Waits for the Avalonia OpenGlControl to report OpenGL availability before rendering.
/// </summary>
public sealed class BackgroundSceneRendererSilk : IDisposable
{

    // ---------- State ----------
    private readonly int _width;
    private readonly int _height;
    private readonly SerilogLogger _logger;
    private Thread? _thread;
    private CancellationTokenSource? _cts;

    private IWindow? _win;
    private GL? _gl;

    // GL objects (created on render thread)
    private UInt32 _fbo, _colorTex, _program, _vao, _vbo;
    private volatile bool _running;
    private readonly Views.Controls.OpenGlControl _glControl;
    private ISilkNetOpenGlScene? _previousScene;
    private ISilkNetOpenGlScene? _currentScene;
    private IStatefulScene? _statefulScene;
    private readonly Data.ITimingProvider _timingProvider;
    private readonly bool _showWindow;
    /// <summary>
    /// Reused across frames and only ever grown, so once it reaches width*height*4 bytes no frame
    /// allocates.
    /// </summary>
    private byte[] _scratch = Array.Empty<byte>();

    public BackgroundSceneRendererSilk(Views.Controls.OpenGlControl glControl, int width, int height, SerilogLogger logger, Data.ITimingProvider timingProvider)
    {
        _glControl = glControl;
        // Clamped to at least 1 so the texture, viewport and read-back never get a zero or
        // negative size.
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        _logger = logger;
        _timingProvider = timingProvider;
    }

    public void Start()
    {
        // At most one render thread per instance; Dispose clears _thread, after which Start can be
        // called again.
        if (_thread != null) throw new InvalidOperationException("Background renderer already started.");
        _cts = new CancellationTokenSource();
        _previousScene = null; _currentScene = null; _statefulScene = null;
        _running = true;
        // Background thread, so it never keeps the process alive on exit.
        _thread = new Thread(RenderThread) { IsBackground = true, Name = "SilkBackground-GL" };
        // The token travels as the thread argument; RenderThread falls back to
        // CancellationToken.None for anything else.
        _thread.Start(_cts.Token);
    }

    public void Dispose()
    {
        try
        {
            _running = false;
            _cts?.Cancel();
            // Blocks until the render thread leaves its loops and disposes the window; the loops
            // check the token only between sleeps, so this can take about 200 ms.
            _thread?.Join();
        }
        finally
        {
            _thread = null;
            _cts?.Dispose(); _cts = null;
        }
    }

    private void RenderThread(object? arg)
    {
        CancellationToken token = arg is CancellationToken ct ? ct : CancellationToken.None;

        if (_timingProvider.IsWindowsPlatform())
        {
            // Routes GLFW errors to the log; registered on Windows only.
            GlfwCallbacks.ErrorCallback callback = (code, desc) => _logger.LogInfo($"GLFW ERROR {code}: {desc}");
            GlfwProvider.GLFW.Value.SetErrorCallback(callback);
        }
        // 1) Create a valid window so Silk.Net can create a GL context
        var opts = WindowOptions.Default;
        opts.Size = new Vector2D<int>(_width, _height);
        opts.IsVisible = _showWindow;
        opts.IsContextControlDisabled = _showWindow;                         // GLFW context control
        opts.VSync = _showWindow;
        // Core 3.3 forward-compatible, the same version and profile the probe in
        // IsOpenGlContextAvailable asks for.
        opts.API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.ForwardCompatible, new APIVersion(3, 3));

        try
        {
            _logger.LogInfo("Creating window Silk.Net");

            // Window creation must happen on UI thread on macOS
            if (_timingProvider.IsMacOSPlatform() || _showWindow)
            {
                // _win is read right after this call, so the window exists only if the delegate
                // has run by the time it returns.
                _timingProvider.ExecuteInUIThread(() =>
                {
                    _win = Window.Create(opts);
                });
            }
            else
            {
                _win = Window.Create(opts);
            }

            // Wait for OpenGL to become available on OpenGlControl
            while (!_glControl.OpenGlAvailable && !token.IsCancellationRequested)
            {
                // Cancellation also ends this wait, and then neither the context probe nor window
                // initialisation runs.
                _timingProvider.ThreadSleep(200); // Give some time for the control to load OpenGL
            }

            // 3) Initialize OpenGL context and run on this thread
            if (!token.IsCancellationRequested && IsOpenGlContextAvailable() && _win != null)
            {
                // Handlers are attached before Initialize because Initialize raises Load, which
                // creates the FBO.
                _win.Load += OnLoad;    // create FBO & color texture
                _win.Render += OnRender;  // draw into FBO & copy to _scratch
                _win.Closing += OnClosing;

                // Initialize window on correct thread
                if (_timingProvider.IsMacOSPlatform() || _showWindow)
                {
                    _timingProvider.ExecuteInUIThread(() => _win.Initialize());
                }
                else
                {
                    _win.Initialize();
                }

                while (!token.IsCancellationRequested)
                {
                    if (_showWindow)
                        _timingProvider.ExecuteInUIThread(() => _win.DoRender());
                    else
                        _win.DoRender();          // blocks; fires OnRender
                    // The 17 ms is added after each frame's own render time, so the real rate
                    // stays below 60 Hz.
                    _timingProvider.ThreadSleep(17);     // ~60 Hz
                }
            }
            else
            {
                _logger.LogInfo("OpenGL context is not available on this device. Cannot initialize window.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
        finally
        {
            // Close window if it was created
            try
            {
                // Close is guarded on its own so a failing Close still lets Dispose run and _win
                // be cleared.
                _win?.Close();
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
            _win?.Dispose();
            _win = null;
        }
    }

    // Test if OpenGL context can be created - Silk.NET.GLFW failes the application with SIGTRAP if no context is available
    private unsafe bool IsOpenGlContextAvailable()
    {
        try
        {
            // If the control reports no OpenGL, the short-circuit skips glfw.Init and the probe
            // fails at once.
            var glfw = GlfwProvider.GLFW.Value;

            // Check if GLFW is available first
            if (!_glControl.OpenGlAvailable || !glfw.Init())
            {
                _logger.LogInfo("Failed to initialize GLFW");
                return false;
            }

            // Set GLFW hints for OpenGL context creation
            glfw.WindowHint(WindowHintBool.Visible, false);
            glfw.WindowHint(WindowHintClientApi.ClientApi, ClientApi.OpenGL);
            glfw.WindowHint(WindowHintInt.ContextVersionMajor, 3);
            glfw.WindowHint(WindowHintInt.ContextVersionMinor, 3);
            glfw.WindowHint(WindowHintOpenGlProfile.OpenGlProfile, OpenGlProfile.Core);

            // Add platform-specific hints for better macOS compatibility
            if (_timingProvider.IsMacOSPlatform())
            {
                glfw.WindowHint(WindowHintBool.OpenGLForwardCompat, true);
            }

            // Try to create a minimal window to test OpenGL context creation
            GlfwWindow* testWindow = null;

            // Window creation should be done on UI thread on macOS
            _timingProvider.ExecuteInUIThread(() =>
            {
                // A 1x1 window, hidden by the Visible hint above; it exists only to carry a test
                // context.
                testWindow = glfw.CreateWindow(1, 1, "OpenGL Test", null, null);
            });

            if (testWindow == null)
            {
                _logger.LogInfo("Failed to create test OpenGL window - OpenGL context not available");
                return false;
            }

            // Make context current to test OpenGL availability
            glfw.MakeContextCurrent(testWindow);

            // The finally always detaches and destroys the test window, also on the early returns
            // below.
            try
            {
                // Test if we can get OpenGL API
                var gl = GL.GetApi(glfw.GetProcAddress);
                if (gl == null)
                {
                    _logger.LogInfo("Failed to get OpenGL API - OpenGL context not available");
                    return false;
                }

                // Test basic OpenGL functionality
                var version = gl.GetString(StringName.Version);
                if (version == null)
                {
                    _logger.LogInfo("Failed to get OpenGL version - OpenGL context not available");
                    return false;
                }

                _logger.LogInfo("OpenGL context available.");
                return true;
            }
            finally
            {
                // Clean up test window
                glfw.MakeContextCurrent(null);
                // Destroyed on the UI thread, the thread that created it, after the context is no
                // longer current here.
                _timingProvider.ExecuteInUIThread(() => {
                    glfw.DestroyWindow(testWindow);
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            return false;
        }
    }

    private unsafe void OnLoad()
    {
        // GL loader MUST run on this thread
        _gl = GL.GetApi(_win!);

        var gl = _gl;
        Guard.IsNotNull(gl, "gl");

        // FBO
        _fbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);

        _colorTex = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _colorTex);
        // Null data only allocates storage; the contents stay undefined until the first render.
        gl.TexImage2D(TextureTarget.Texture2D, 0, (int)InternalFormat.Rgba8,
                      (uint)_width, (uint)_height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);
        // Nearest filtering without mipmaps makes the texture complete with level 0 alone.
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);

        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                                TextureTarget.Texture2D, _colorTex, 0);

        var fbStatus = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        // An incomplete FBO would make every read-back meaningless, so loading fails instead.
        if (fbStatus != GLEnum.FramebufferComplete)
            throw new InvalidOperationException($"BG FBO incomplete: {fbStatus}");

        // Unbound so nothing renders into the FBO outside OnRender.
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

        var versionPtr = gl.GetString(StringName.Version);
        var vendorPtr = gl.GetString(StringName.Vendor);

        // GetString returns native pointers; they are converted here only for logging.
        var version = Marshal.PtrToStringAnsi((IntPtr)versionPtr);
        var vendor = Marshal.PtrToStringAnsi((IntPtr)vendorPtr);

        _logger.LogInfo($"OpenGL Version: {version}");
        _logger.LogInfo($"OpenGL Vendor: {vendor}");
    }

    /// <summary>
    /// Deletes only non-zero handles and zeroes each one, so a second call does nothing.
    /// </summary>
    private void OnClosing()
    {
        if (_gl == null) return;
        if (_program != 0) { _gl.DeleteProgram(_program); _program = 0; }
        if (_vbo != 0) { _gl.DeleteBuffer(_vbo); _vbo = 0; }
        if (_vao != 0) { _gl.DeleteVertexArray(_vao); _vao = 0; }
        if (_colorTex != 0) { _gl.DeleteTexture(_colorTex); _colorTex = 0; }
        if (_fbo != 0) { _gl.DeleteFramebuffer(_fbo); _fbo = 0; }
    }

    /// <summary>
    /// Scene switching and state updates happen every frame; drawing and read-back only while
    /// playing with at least one LED point.
    /// </summary>
    private unsafe void OnRender(double _)
    {
        try
        {
            var gl = _gl;
            if (gl == null || !_glControl.OpenGlAvailable) return;

            // Runs before the scene-switch check, so on a switch frame it still updates the
            // previous scene.
            _statefulScene?.UpdateState();

            // Check if the scene in the OpenGL control changed
            var scene = _glControl.Scene;
            // Reference comparison. A scene that is not an ISilkNetOpenGlScene leaves
            // _previousScene null, so this branch runs every frame without initialising anything.
            if (scene != _previousScene)
            {
                // Deinitialize the old scene if it exists
                _previousScene?.DeInitialize(gl);
                // The old scene is deinitialised with the same GL instance that initialised it,
                // before the new one creates its resources.
                _currentScene = scene as ISilkNetOpenGlScene;
                _statefulScene = _currentScene as IStatefulScene;

                // Initialize the new scene
                _currentScene?.Initialize(gl);

                // Update the previous scene reference
                _previousScene = _currentScene;
            }

            // Only used to decide whether to draw; FillPoints reads the points from the control
            // itself.
            var ledPoints = _glControl.PointsToTrackColor.ToArray();

            var isPlaying = _glControl.IsPlaying;

            if (isPlaying && ledPoints.Any())
            {
                // Draw offscreen into FBO
                gl.BindFramebuffer(FramebufferTarget.Framebuffer, _fbo);
                gl.Viewport(0, 0, (uint)_width, (uint)_height);
                gl.ClearColor(0f, 0f, 0f, 1f);
                gl.Clear((uint)(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit));

                _currentScene?.Render(gl, _width, _height);

                // Read back RGBA (bottom-left origin)
                var count = _width * _height * 4;
                // Four bytes per pixel: 320x240 needs 307200 bytes. A smaller size keeps the
                // larger buffer.
                if (_scratch.Length < count) _scratch = new byte[count];

                // Read pixels into the pinned scratch buffer
                fixed (byte* dstBottom = _scratch)
                {
                    // With RGBA8 each row is a multiple of 4 bytes, so the default pack alignment
                    // adds no padding; rows arrive bottom row first and are passed on unflipped.
                    gl.ReadPixels(0, 0, (uint)_width, (uint)_height, PixelFormat.Rgba, PixelType.UnsignedByte, dstBottom);
                }

                // Fill points for LED layout positions
                _glControl.FillPoints(_scratch, _width, _height);

                // Show output window if requested
                if (_showWindow)
                {
                    // A second render of the same frame to the default framebuffer, for display
                    // only; the sampled pixels come from the FBO.
                    gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
                    gl.Viewport(0, 0, (uint)_width, (uint)_height);
                    _currentScene?.Render(gl, _width, _height);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged per frame and the loop goes on with the next frame.
            _logger.LogException(ex);
        }
    }
}
