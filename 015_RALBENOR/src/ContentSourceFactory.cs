using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Decoders.Video;
using RALBENOR.Rendering.Scenes;
using RALBENOR.Rendering.Services;
using RALBENOR.Rendering.Sources.Pixel;
using RALBENOR.Rendering.Sources.Rhi;
using RALBENOR.Rendering.Utils;

namespace RALBENOR;

/// <summary>
/// Creates content sources for scene descriptions. Video scenes get a decoded
/// <see cref="VideoSource"/>; any scene whose enum string is registered in
/// <see cref="RhiSceneRegistry"/> gets a matching <see cref="RhiSceneContentSource"/>;
/// anything else falls back to the "Lines" scene.
/// </summary>
public sealed class ContentSourceFactory : IContentSourceFactory
{
    private readonly IRalbenorLogger _logger;
    private readonly Lazy<IMultiCanvasRenderService>? _renderServiceLazy;

    public ContentSourceFactory(IRalbenorLogger logger)
        : this(logger, renderServiceLazy: null)
    {
    }

    public ContentSourceFactory(
        IRalbenorLogger logger,
        Lazy<IMultiCanvasRenderService>? renderServiceLazy)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _renderServiceLazy = renderServiceLazy;
    }

    public IContentSource CreateContentSource(ISceneDescription description)
    {
        // Video scenes have their own decoder pipeline.
        if (description is VideoSceneDescription video)
        {
            // A missing file still yields a playable source: the "Lines" scene under the video's
            // name.
            if (video.IsFileMissing)
                return CreateFallback(video.Name ?? "Video (missing)");

            // Hand the engine's native device handle to the decoder selector; without a
            // render service, or if the handle can't be read, no device is passed.
            nint nativeDevice = IntPtr.Zero;
            // Any failure reading the native device handle, including building the lazy render
            // service, falls back to passing no device rather than failing the video source.
            try
            {

                if (_renderServiceLazy is not null)

                {

                    nativeDevice = _renderServiceLazy.Value.RhiEngine.Rhi.GetNativeDeviceHandle();

                }

            }
            catch
            {
                nativeDevice = IntPtr.Zero;
            }

            // Each call gets a new GUID-based id, so two sources built from the same description
            // never share an id.
            return new VideoSource(VideoDecoderFactory.Create(nativeDevice))
            {
                Id = $"video-{Guid.NewGuid():N}",
                Name = video.Name,
                FilePath = video.FilePath,
                Loop = true,
            };
        }

        // Registry lookup goes by the enum member's name, so renaming a SceneType member breaks
        // its match and sends it to the fallback.
        var enumState = description.SceneType.ToString();
        if (RhiSceneRegistry.Contains(enumState))
        {
            IRhiScene rhi = RhiSceneRegistry.Create(enumState);
            // Variations are applied only when a non-empty name is present; otherwise the scene
            // keeps its registry defaults.
            if (description is SceneVariation variation && !string.IsNullOrEmpty(variation.Name))
                SceneVariationManager.ApplyVariation(rhi, variation.Name!);
            return new RhiSceneContentSource($"scene-{Guid.NewGuid():N}", rhi);
        }

        return CreateFallback(description?.Name ?? "Lines");
    }

    private static IContentSource CreateFallback(string name)
    {
        // Assumes "Lines" is always registered; there is no further fallback if it is not.
        var rhi = RhiSceneRegistry.Create("Lines");

        return new RhiSceneContentSource($"scene-{Guid.NewGuid():N}", rhi);
    }
}
