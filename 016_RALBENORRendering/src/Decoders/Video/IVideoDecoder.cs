using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Decoders.Video;

/// <summary>
/// Abstraction over video decoders (cross-platform).
/// Allows synchronous frame-by-frame decoding.
/// </summary>
public interface IVideoDecoder : IDisposable
{
    /// <summary>
    /// Whether this decoder outputs CPU frames via <see cref="DecodeFrame"/>.
    /// GPU-direct decoders should override to return false, preventing the
    /// AsyncVideoDecoder prefetch loop from allocating unnecessary buffers.
    /// </summary>
    bool SupportsCpuFrames => true;

    /// <summary>
    /// Initializes the decoder with a video file.
    /// </summary>
    void Initialize(string filePath);

    /// <summary>
    /// Gets metadata about the loaded video.
    /// </summary>
    VideoInfo GetVideoInfo();

    /// <summary>
    /// Decodes the frame at the given time and returns its CPU pixel data.
    /// For GPU-direct decoders, this returns only UV dimensions; use
    /// the GPU texture path instead.
    /// </summary>
    PixelFrame DecodeFrame(double timeSeconds);

    /// <summary>
    /// Seeks to the specified time position.
    /// </summary>
    void Seek(double timeSeconds);
}
