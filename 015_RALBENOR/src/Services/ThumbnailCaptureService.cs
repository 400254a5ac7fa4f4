namespace RALBENOR.Services;

using global::Avalonia.Media.Imaging;
using global::Avalonia.OpenGL;
using Data.Logger;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Utils.OpenGL;
using RALBENOR.Avalonia.Utils.OpenGL.Scenes;
using RALBENOR.Avalonia.Views.Controls;
using Silk.NET.OpenGL;
using static global::Avalonia.OpenGL.GlConsts;

/// <summary>
/// Service to capture OpenGL scene thumbnails off-screen.
/// Renders scene previews into a framebuffer using the shared OpenGL context.
/// </summary>
public sealed partial class ThumbnailCaptureService : IThumbnailCaptureService
{
    private readonly SerilogLogger logger = SerilogLogger.Instance;
    private readonly object captureLock = new();

    // Use the OpenGL control's context instead of creating our own
    private GlInterface? gl;

    // Framebuffer-related fields
    private int fbo;
    private int renderTexture;
    private bool fboInitialized;

    /// <summary>
    /// The GL context is not known at construction. It is supplied later through
    /// InitializeWithGlContext.
    /// </summary>
    public ThumbnailCaptureService()
    {
    }

    /// <summary>
    /// Checks if GPU capture is available.
    /// </summary>
    public bool IsCapturingAvailable => 
        this.gl != null && this.fboInitialized;

    /// <summary>
    /// Initializes the service with an existing OpenGL context.
    /// This should be called when OpenGL context is available.
    /// </summary>
    /// <param name="gl">The OpenGL interface to use.</param>
    public void InitializeWithGlContext(GlInterface gl)
    {
        try
        {
            this.gl = gl;

            this.InitializeFramebuffer(gl, 120, 90);
            var version = gl.GetString(GL_VERSION);
            var renderer = gl.GetString(GL_RENDERER);
            if (this.fboInitialized)
            {
                this.logger.LogInfo(
                    $"Thumbnail capture initialized successfully. GL Version: {version}, Renderer: {renderer}");
            }
            else
            {
                this.logger.LogInfo(
                    $"Thumbnail capture initialized in fallback mode. GL Version: {version}");
            }
        }
        catch (Exception ex)
        {
            this.logger.LogException(ex);
            // Dropping the context makes IsCapturingAvailable false, and later captures return
            // null instead of touching a half-set-up context.
            this.gl = null;
        }
    }

    /// <summary>
    /// Captures a thumbnail of a scene using GPU-accelerated off-screen rendering.
    /// </summary>
    public Task<Bitmap?> CaptureSceneThumbnailAsync(
        ISceneDescription sceneDescription,
        int width = 120,
        int height = 90)
    {
        // Captures are serialized because they share one framebuffer, viewport and GL binding
        // state. The capture runs on the caller's thread, where the shared context is current; a
        // pool thread has no current context.
        lock (this.captureLock)
        {
            return Task.FromResult(this.CaptureSceneThumbnail(sceneDescription, width, height));
        }
    }

    /// <summary>
    /// Main thumbnail capture method.
    /// </summary>
    private Bitmap? CaptureSceneThumbnail(
        ISceneDescription sceneDescription,
        int width,
        int height)
    {
        Bitmap? result = null;

        try
        {
            // This null check guards the whole capture. Without a context there is nothing to
            // render into.
            var currentGl = this.gl;
            if (currentGl == null)
            {
                this.logger.LogInfo("OpenGL context is not available for thumbnail capture");
                return null;
            }

            // Create the framebuffer on first use
            if (!this.fboInitialized)
            {
                // The framebuffer texture is created only once, at the size of the first capture.
                // Later calls reuse it whatever width and height they pass.
                this.InitializeFramebuffer(this.gl, width, height);
            }

            // Create scene instance based on description
            var scene = this.CreateSceneInstanceFromDescription(sceneDescription);
            // A null scene means creation threw and was already logged by
            // CreateSceneInstanceFromDescription.
            if (scene == null)
            {
                this.logger.LogInfo($"Failed to create scene instance from description: {sceneDescription.Name}");
                return null;
            }

            // Check if scene supports ISilkNetOpenGlScene interface
            if (scene is not ISilkNetOpenGlScene openGlScene)
            {
                this.logger.LogInfo($"Scene does not implement ISilkNetOpenGlScene interface: {sceneDescription.Name}");
                return null;
            }

            // Initialize the scene with current GL context
            var simpleGl = GL.GetApi(this.gl.GetProcAddress);

            try
            {
                // The scene is set up fresh for every capture, and the finally block tears it
                // down. This means scene resources are released even when rendering or readback
                // throws.
                openGlScene.Initialize(simpleGl);

                // Set viewport
                this.gl.Viewport(0, 0, width, height);

                // Bind framebuffer and setup rendering target
                this.gl.BindFramebuffer(GL_FRAMEBUFFER, this.fbo);

                // The clear runs after the bind so it wipes the off-screen target, not whatever
                // the shared context had bound before.
                this.gl.Clear(GL_COLOR_BUFFER_BIT | GL_DEPTH_BUFFER_BIT);

                // Render scene
                openGlScene.Render(simpleGl, width, height);

                // Read pixels from framebuffer
                var pixels = OpenGlUtils.MakeScreenshot(this.gl, width, height);

                // Unbind framebuffer
                this.gl.BindFramebuffer(GL_FRAMEBUFFER, GL_NONE);

                // Create Avalonia bitmap from pixels
                result = this.CreateBitmapFromPixels(pixels, width, height);
            }
            finally
            {
                // Cleanup scene
                openGlScene.DeInitialize(simpleGl);
            }
        }
        catch (Exception ex)
        {
            var debugInfo = "Debug: Thumbnail capture failed";
            this.logger.LogInfo($"DEBUG: Capture exception: {ex.Message}, {debugInfo}");

            // Any failure in setup, render or readback yields a null bitmap. Callers never see the
            // exception.
            result = null;
        }

        return result;
    }

    /// <summary>
    /// Creates a scene instance based on the scene description.
    /// </summary>
    private IOpenGlScene? CreateSceneInstanceFromDescription(ISceneDescription sceneDescription)
    {
        if (this.gl == null)
        {
            return null;
        }

        try
        {
            var version = new GlVersion(GlProfileType.OpenGL, 3, 3);

            // Only ShaderToy gets its own scene. Every other enum value and description type falls
            // back to LinesScene.
            if (sceneDescription is DefaultSceneDescription defaultScene)
            {
                // Create scene based on type
                return defaultScene.GlScenesEnum switch
                {
                    OpenGlScenesEnum.ShaderToy => new ShaderToyScene(), // Use default shader
                    OpenGlScenesEnum.ImageScene => new LinesScene(),
                    _ => new LinesScene() // Default fallback
                };
            }

            if (sceneDescription is IsfSceneDescription)
            {
                return new LinesScene();
            }

            // Unknown description types still get a preview rather than null.
            return new LinesScene();
        }
        catch (Exception ex)
        {
            this.logger.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// Initializes framebuffer for off-screen rendering.
    /// </summary>
    private unsafe void InitializeFramebuffer(GlInterface gl, int width, int height)
    {
        try
        {
            // Create framebuffer
            int framebuffer;

            gl.GenFramebuffers(1, &framebuffer);
            // The ids are kept in fields so CleanupResources and the capture path can reach the
            // same objects.
            this.fbo = framebuffer;

            // Bind the framebuffer
            gl.BindFramebuffer(GL_FRAMEBUFFER, this.fbo);


            // Create color texture for framebuffer output
            int texture;

            gl.GenTextures(1, &texture);
            this.renderTexture = texture;
            gl.BindTexture(GL_TEXTURE_2D, this.renderTexture);
            // A null data pointer allocates uninitialised storage of width by height RGBA pixels
            // without uploading anything. For example, 120x90 gives 43,200 bytes.
            gl.TexImage2D(GL_TEXTURE_2D, 0, GL_RGBA, width, height, 0, GL_RGBA, GL_UNSIGNED_BYTE, IntPtr.Zero);
            gl.TexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, GL_LINEAR);
            gl.TexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, GL_LINEAR);


            // Attach the texture to the framebuffer
            gl.FramebufferTexture2D(GL_FRAMEBUFFER, GL_COLOR_ATTACHMENT0, GL_TEXTURE_2D, this.renderTexture, 0);

            // Check framebuffer completeness
            var status = gl.CheckFramebufferStatus(GL_FRAMEBUFFER);
            // Any status other than complete is turned into an exception, so fboInitialized stays
            // false and the next capture tries again.
            if (status != GL_FRAMEBUFFER_COMPLETE)
            {
                string statusString;
                statusString = status switch
                {
                    GL_FRAMEBUFFER_INCOMPLETE_ATTACHMENT => "GL_FRAMEBUFFER_INCOMPLETE_ATTACHMENT",
                    GL_FRAMEBUFFER_INCOMPLETE_MISSING_ATTACHMENT =>
                        "GL_FRAMEBUFFER_INCOMPLETE_MISSING_ATTACHMENT",
                    GL_FRAMEBUFFER_INCOMPLETE_DRAW_BUFFER => "GL_FRAMEBUFFER_INCOMPLETE_DRAW_BUFFER",
                    GL_FRAMEBUFFER_INCOMPLETE_READ_BUFFER => "GL_FRAMEBUFFER_INCOMPLETE_READ_BUFFER",
                    GL_FRAMEBUFFER_UNSUPPORTED => "GL_FRAMEBUFFER_UNSUPPORTED",
                    _ => "Unknown (" + status + ")"
                };
                // This throw is caught just below, where it is logged and the cleanup runs.
                throw new Exception($"Framebuffer is incomplete ({statusString})");
            }

            // Unbind framebuffer for now to ensure it doesn't affect other state
            gl.BindFramebuffer(GL_FRAMEBUFFER, GL_NONE);

            // Mark as successfully initialized
            this.logger.LogInfo(
                $"FBO created and complete: {width}x{height}");
            // The flag is set last, so it is true only after a complete framebuffer was confirmed
            // and unbound.
            this.fboInitialized = true;
        }
        catch (Exception ex)
        {
            this.logger.LogException(ex);
            this.CleanupResources();
        }
    }

    /// <summary>
    /// Cleans up OpenGL resources (keeps the GL context as it's shared).
    /// </summary>
    private unsafe void CleanupResources()
    {
        var currentGl = this.gl;
        // The GL context belongs to the control and is never released here. Only the framebuffer
        // and texture created by this service are deleted.
        if (currentGl == null || !this.fboInitialized)
        {
            return;
        }
        
        try
        {
            // Delete framebuffer object
            if (this.fbo != 0)
            {
                int fboId = this.fbo;
                currentGl.DeleteFramebuffers(1, &fboId);
                // Zeroing the ids makes a second cleanup or Dispose call skip the delete calls.
                this.fbo = 0;
            }

            // Delete texture object
            if (this.renderTexture != 0)
            {
                int textureId = this.renderTexture;
                currentGl.DeleteTextures(1, &textureId);
                this.renderTexture = 0;
            }

            // Mark as not initialized - the GL context is shared with the control and is not disposed
            this.fboInitialized = false;

            this.logger.LogInfo("Thumbnail capture resources cleaned up");
        }
        catch (Exception ex)
        {
            this.logger.LogException(ex);
        }
    }

    /// <summary>
    /// Disposes OpenGL resources.
    /// </summary>
    public void Dispose()
    {
        // Dispose only frees GL objects, so it must run while the shared context is still usable.
        this.CleanupResources();
    }
}
