/*
 * Immutable description of a video's size, timing, codec and pixel format.
 */
namespace RALBENOR.Rendering.Models;

public sealed record VideoInfo
{
	public required int Width { get; init; }
	public required int Height { get; init; }
	public required double DurationSeconds { get; init; }
	public required double FramesPerSecond { get; init; }
	public required string Codec { get; init; }
	public required PixelFormat PixelFormat { get; init; }

	/// <summary>
	/// Truncates toward zero: 10.5 s at 29.97 fps gives 314.685, so 314 frames.
	/// </summary>
	public int TotalFrames => (int)(DurationSeconds * FramesPerSecond);
}
