using RALBENOR.Rendering.Decoders.Video.macOS;

namespace RALBENOR.Rendering.Decoders.Video;

/// <summary>
/// Factory for creating platform-appropriate video decoders.
/// </summary>
public static class VideoDecoderFactory
{
    /// <summary>
    /// Creates a video decoder for the current platform.
    /// </summary>
    /// <returns>An IVideoDecoder instance.</returns>
    public static IVideoDecoder Create()
    {
        return Create(nint.Zero);
    }

    /// <summary>
    /// Creates a video decoder for the current platform. The device handle is not used by this decoder.
    /// Without the native AVFoundation decoder (any system but macOS) the stand-in reads the file's metadata only.
    /// </summary>
    public static IVideoDecoder Create(nint sharedD3D11Device)
    {
        return OperatingSystem.IsMacOS() ? new AvFoundationDecoder() : new NullVideoDecoder();
    }
}
