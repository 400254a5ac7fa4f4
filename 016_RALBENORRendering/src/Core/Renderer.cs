using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Core
{
    /// <summary>
    /// High-level renderer facade managing GPU resources and scene iteration.
    /// </summary>
    public sealed class Renderer : IDisposable
    {
        private readonly IRhi m_rhi;
        private readonly List<SceneEntry> m_scenes = new List<SceneEntry>();
        private readonly object m_lock = new object();
        /// <summary>
        /// Drawing falls back to this texture when a frame supplies no target. It is destroyed in
        /// Dispose.
        /// </summary>
        private readonly TextureHandle m_scratchTexture;
        private bool m_disposed = false;
        
        /// <summary>
        /// Renderer-allocated scratch texture dimensions.
        /// Used when FrameContext.TargetTexture is not set.
        /// </summary>
        public const int ScratchWidth = 1920;
        public const int ScratchHeight = 1080;
        public const TextureFormat ScratchFormat = TextureFormat.Rgba16Float;

        private readonly RendererStats m_stats;

        public Renderer(IRhi rhi)
        {
            // Check rhi first, so no texture is created for an invalid argument.
            m_rhi = rhi ?? throw new ArgumentNullException(nameof(rhi));
            m_stats = new RendererStats();
            m_scenes = new List<SceneEntry>();
            m_lock = new object();
            
            // Create scratch texture for when TargetTexture is not set
            var scratchDesc = new TextureDesc(
                ScratchWidth, ScratchHeight, ScratchFormat,
                TextureUsage.RenderTarget,
                1, 1, 1
            );
            m_scratchTexture = rhi.CreateTexture2D(scratchDesc);
        }
        
        /// <summary>
        /// Gets health statistics counters for this renderer instance.
        /// </summary>
        public RendererStats Stats => m_stats;

        /// <summary>
        /// Gets the names of all registered scenes.
        /// </summary>
        public IReadOnlyList<string> SceneNames
        {
            get
            {
                lock (m_lock)
                {
                    return m_scenes.Select(entry => entry.Scene.Name).ToList();
                }
            }
        }

        /// <summary>
        /// Gets the number of registered scenes.
        /// </summary>
        public int SceneCount
        {
            get
            {
                lock (m_lock)
                {
                    return m_scenes.Count;
                }
            }
        }

        /// <summary>
        /// Adds a scene for rendering. Scene will be initialized on first render.
        /// </summary>
        /// <param name="scene">Scene to add.</param>
        /// <exception cref="ArgumentNullException">Thrown if scene is null.</exception>
        public void AddScene(IRhiScene scene)
        {
            if (scene == null)
            {
                throw new ArgumentNullException(nameof(scene));
            }

            lock (m_lock)
            {
                EnsureNotDisposed();
                m_scenes.Add(new SceneEntry(scene));
            }
        }

        /// <summary>
        /// Removes a scene from rendering. Scene will be deinitialized.
        /// </summary>
        /// <param name="scene">Scene to remove.</param>
        /// <returns>True if scene was found and removed, false otherwise.</returns>
        /// <exception cref="ArgumentNullException">Thrown if scene is null.</exception>
        public bool RemoveScene(IRhiScene scene)
        {
            if (scene == null)
            {
                throw new ArgumentNullException(nameof(scene));
            }

            SceneEntry? entry = null;
            lock (m_lock)
            {
                EnsureNotDisposed();
                for (int i = 0; i < m_scenes.Count; i++)
                {
                    // Entries are matched by reference equality, and only the first match is
                    // removed.
                    if (m_scenes[i].Scene == scene)
                    {
                        entry = m_scenes[i];
                        m_scenes.RemoveAt(i);
                        break;
                    }
                }
            }

            if (entry == null)
            {
                return false;
            }

            // The entry lock waits for any snapshot render of this scene to finish.
            lock (entry)
            {
                entry.removed = true;
                try
                {
                    // Deinitialize outside the global lock to avoid blocking other operations
                    entry.Scene.DeInitialize(m_rhi);
                }
                catch (Exception)
                {
                    // A failed teardown still counts as removed, because the entry has already left
                    // the list.
                    m_stats.DeInitializeFailures++;
                }
            }

            return true;
        }

        /// <summary>
        /// Renders a single specific scene with the provided context.
        /// </summary>
        /// <param name="scene">Scene to render.</param>
        /// <param name="context">Frame context.</param>
        public void RenderFrame(IRhiScene scene, in FrameContext context) {
            if (scene == null) {
                throw new ArgumentNullException(nameof(scene));
            }

            EnsureNotDisposed();

            // Frames are counted even when initialization or rendering then fails.
            m_stats.TotalFrames++;

            TextureHandle targetTexture = context.TargetTexture ?? m_scratchTexture;
            FrameContext frameContext = context;
            // Scratch size is filled in only when there is no target and both dimensions are zero.
            // A context with no target and a nonzero size keeps its own size.
            if (context.TargetTexture == null && context.TargetWidth == 0 && context.TargetHeight == 0) {
                frameContext = context with {
                    TargetWidth = ScratchWidth,
                    TargetHeight = ScratchHeight,
                };
            }

            // Initialize scene only once (on first render)
            if (!scene.IsInitialized) {
                // This overload has no failure flag, so a scene that fails to initialize is
                // retried on every call.
                try {
                    scene.Initialize(m_rhi);
                }
                catch (Exception) {
                    // Count the failure but don't crash
                    m_stats.InitializeFailures++;
                    return;
                }
            }

            // Render the scene
            try {
                // Load rather than Clear keeps earlier output, so scenes layer onto the target.
                // The clear colour therefore has no effect here.
                RenderPassDesc passDesc = new RenderPassDesc(
                    new RenderPassColorAttachment(
                        Target: targetTexture,
                        LoadAction: LoadAction.Load,
                        StoreAction: StoreAction.Store,
                        ClearR: 0.05f,  // Dark gray
                        ClearG: 0.05f,
                        ClearB: 0.05f,
                        ClearA: 1.0f
                    ),
                    DepthStencil: default,
                    DepthLoadAction: LoadAction.Load,
                    DepthStoreAction: StoreAction.DontCare,
                    ClearDepth: 1.0f,
                    ClearStencil: 0,
                    DepthResolveTarget: default,
                    DepthResolveFilter: DepthResolveFilter.Sample0
                );

                // End is called inside the using block, so the encoder is ended before it is
                // disposed.
                using (var encoder = m_rhi.BeginRenderPass(passDesc))
                {
                    scene.Render(m_rhi, encoder, frameContext);
                    encoder.End();
                }
            }
            catch (Exception) {
                // Count the failure but don't crash
                m_stats.RenderFailures++;
            }
        }

        /// <summary>
        /// Renders all registered scenes using the provided context.
        /// </summary>
        /// <param name="context">Frame context.</param>
        public void RenderFrame(in FrameContext context)
        {
            SceneEntry[] scenesSnapshot;
            TextureHandle targetTexture;
            FrameContext frameContext;

            lock (m_lock)
            {
                EnsureNotDisposed();
                // Taking a copy under the lock allows scenes to be added or removed while this
                // frame draws.
                scenesSnapshot = m_scenes.ToArray();
            }

            // Update stats
            m_stats.TotalFrames++;
            
            // Resolve texture, falling back to the scratch texture
            targetTexture = context.TargetTexture ?? m_scratchTexture;
            
            // When using scratch texture, ensure context dimensions match
            frameContext = context;
            if (context.TargetTexture == null && context.TargetWidth == 0 && context.TargetHeight == 0)
            {
                frameContext = context with
                {
                    TargetWidth = ScratchWidth,
                    TargetHeight = ScratchHeight,
                };
            }

            // Render each scene without holding global lock
            foreach (SceneEntry entry in scenesSnapshot)
            lock (entry)
            {
                // A scene removed after the snapshot was taken is not drawn or initialized again.
                if (entry.removed)
                {
                    continue;
                }

                // A scene whose initialization failed is skipped for good, unlike the single-scene
                // overload.
                if (entry.initFailed)
                {
                    continue;
                }

                // Initialize scene if not already initialized
                if (!entry.Scene.IsInitialized)
                {
                    try
                    {
                        entry.Scene.Initialize(m_rhi);
                    }
                    catch (Exception)
                    {
                        // Count the failure but don't crash
                        m_stats.InitializeFailures++;
                        // The flag lives on the shared entry, so it persists into later frames.
                        entry.initFailed = true;
                        continue;
                    }
                }

                // Render the scene
                try
                {
                    RenderPassDesc passDesc = new RenderPassDesc(
                        new RenderPassColorAttachment(
                            Target: targetTexture,
                            LoadAction: LoadAction.Load,
                            StoreAction: StoreAction.Store,
                            ClearR: 0.05f,  // Dark gray
                            ClearG: 0.05f,
                            ClearB: 0.05f,
                            ClearA: 1.0f
                        ),
                        DepthStencil: default,
                        DepthLoadAction: LoadAction.Load,
                        DepthStoreAction: StoreAction.DontCare,
                        ClearDepth: 1.0f,
                        ClearStencil: 0,
                        DepthResolveTarget: default,
                        DepthResolveFilter: DepthResolveFilter.Sample0
                    );

                    using (var encoder = m_rhi.BeginRenderPass(passDesc))
                    {
                        entry.Scene.Render(m_rhi, encoder, frameContext);
                        encoder.End();
                    }
                }
                catch (Exception)
                {
                    // Count the failure but don't crash
                    m_stats.RenderFailures++;
                }
            }
        }

        /// <summary>
        /// Disposes the renderer and releases all GPU resources.
        /// </summary>
        public void Dispose()
        {
            SceneEntry[] scenesSnapshot;

            lock (m_lock)
            {
                // Only the first caller proceeds. The flag is set under the lock so concurrent
                // calls cannot both tear down.
                if (m_disposed)
                {
                    return;
                }

                m_disposed = true;
                scenesSnapshot = m_scenes.ToArray();
                // The list is cleared so that later calls cannot see scenes that are being
                // deinitialized.
                m_scenes.Clear();
            }

            // Deinitialize scenes outside the lock
            foreach (SceneEntry entry in scenesSnapshot)
            {
                // Each scene is torn down independently, so one failure does not stop the rest.
                try
                {
                    entry.Scene.DeInitialize(m_rhi);
                }
                catch (Exception)
                {
                    // Count the failure but don't crash - this is cleanup path
                    m_stats.DeInitializeFailures++;
                }
            }
            
            // Destroy scratch texture
            if (m_scratchTexture.IsValid)
            {
                m_rhi.Destroy(m_scratchTexture);
            }
        }

        private void EnsureNotDisposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(nameof(Renderer));
            }
        }

        private sealed class SceneEntry
        {
            public IRhiScene Scene { get; }
            /// <summary>
            /// A plain field set once initialization fails. It is read only by the all-scenes
            /// render path.
            /// </summary>
            public bool initFailed;
            /// <summary>
            /// Set under the entry lock when the scene is removed.
            /// </summary>
            public bool removed;

            public SceneEntry(IRhiScene scene)
            {
                Scene = scene;
            }
        }
    }

    /// <summary>
    /// Health statistics counters for the renderer.
    /// </summary>
    public sealed class RendererStats
    {
        /// <summary>
        /// Total number of frames rendered.
        /// </summary>
        public long TotalFrames;
        
        /// <summary>
        /// Number of scene initialization failures.
        /// </summary>
        public long InitializeFailures;
        
        /// <summary>
        /// Number of render failures (exceptions during Render).
        /// </summary>
        public long RenderFailures;
        
        /// <summary>
        /// Number of scene deinitialization failures.
        /// </summary>
        public long DeInitializeFailures;
    }
}
