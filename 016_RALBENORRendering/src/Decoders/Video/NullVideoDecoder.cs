using System.Buffers.Binary;
using System.Text;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Decoders.Video;

/// <summary>
/// Stand-in for the native AVFoundation video decoder (libRalbenorVideoDecoder, macOS only) on other systems, as the
/// Null RHI stands in for the Metal renderer. It reads a MOV/MP4 file's own metadata (size, duration, frame rate and
/// codec of its video track) and hands out frames of that size at the asked times, but decodes no picture: every frame
/// is black.
/// </summary>
public sealed class NullVideoDecoder : IVideoDecoder
{
    private VideoInfo? _info;
    private byte[] _black = [];

    public void Initialize(string filePath)
    {
        byte[] moov = ReadMovieBox(filePath);
        Track? video = null;
        foreach (var trak in Boxes(moov, 0, moov.Length, "trak"))
        {
            var track = ReadTrack(moov, trak.Start, trak.End);
            if (track is { Handler: "vide" })
            {
                video = track;
                break;
            }
        }

        if (video is null || video.Width <= 0 || video.Height <= 0 || video.TimeScale == 0)
            throw new InvalidDataException($"No video track in {filePath}");

        double duration = (double)video.Duration / video.TimeScale;
        _info = new VideoInfo
        {
            Width = video.Width,
            Height = video.Height,
            DurationSeconds = duration,
            FramesPerSecond = duration > 0 ? video.SampleCount / duration : 0,
            Codec = video.Codec,
            PixelFormat = PixelFormat.RGBA,
        };
        _black = new byte[video.Width * video.Height * 4];
    }

    public VideoInfo GetVideoInfo() => _info ?? throw new InvalidOperationException("Initialize has not been called.");

    // Every time has the same black frame.
    public PixelFrame DecodeFrame(double timeSeconds)
    {
        VideoInfo info = GetVideoInfo();
        return new PixelFrame { Pixels = _black, Width = info.Width, Height = info.Height, Format = info.PixelFormat };
    }

    // Every frame is the same, so a seek only needs an opened file.
    public void Seek(double timeSeconds) => GetVideoInfo();

    public void Dispose() => _black = [];

    private sealed record Track(string Handler, int Width, int Height, uint TimeScale, ulong Duration, long SampleCount, string Codec);

    private static Track? ReadTrack(byte[] file, int start, int end)
    {
        var tkhd = Boxes(file, start, end, "tkhd").FirstOrDefault();
        var mdhd = Boxes(file, start, end, "mdia", "mdhd").FirstOrDefault();
        var hdlr = Boxes(file, start, end, "mdia", "hdlr").FirstOrDefault();
        if (tkhd.End == 0 || mdhd.End == 0 || hdlr.End == 0)
            return null;

        // The track header ends with width and height, each 16.16 fixed point.
        int width = (int)(BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(tkhd.End - 8)) >> 16);
        int height = (int)(BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(tkhd.End - 4)) >> 16);
        // Version 1 media headers carry 64-bit times.
        bool wide = file[mdhd.Start] == 1;
        int at = mdhd.Start + (wide ? 20 : 12);
        uint timeScale = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));
        ulong duration = wide ? BinaryPrimitives.ReadUInt64BigEndian(file.AsSpan(at + 4)) : BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at + 4));
        string handler = Encoding.ASCII.GetString(file, hdlr.Start + 8, 4);

        long samples = 0;
        foreach (var stts in Boxes(file, start, end, "mdia", "minf", "stbl", "stts"))
        {
            uint entries = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(stts.Start + 4));
            for (int i = 0; i < entries; i++)
                samples += BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(stts.Start + 8 + i * 8));
        }

        var stsd = Boxes(file, start, end, "mdia", "minf", "stbl", "stsd").FirstOrDefault();
        string codec = stsd.End - stsd.Start >= 16 ? Encoding.ASCII.GetString(file, stsd.Start + 12, 4) : "";
        return new Track(handler, width, height, timeScale, duration, samples, codec);
    }

    // The contents of the file's top-level movie box, which holds the metadata; the media data around it is skipped,
    // not read.
    private static byte[] ReadMovieBox(string filePath)
    {
        using FileStream stream = File.OpenRead(filePath);
        Span<byte> header = stackalloc byte[16];
        while (stream.Length - stream.Position >= 8)
        {
            stream.ReadExactly(header[..8]);
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            int headerSize = 8;
            if (size == 1)
            {
                stream.ReadExactly(header[8..16]);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
                headerSize = 16;
            }
            else if (size == 0)
            {
                size = stream.Length - stream.Position + 8;
            }

            if (size < headerSize)
                break;
            if (header[4..8].SequenceEqual("moov"u8))
            {
                var content = new byte[size - headerSize];
                stream.ReadExactly(content);
                return content;
            }

            stream.Seek(size - headerSize, SeekOrigin.Current);
        }

        return [];
    }

    // The contents (after the size and type) of every box reached by the given path of box types.
    private static IEnumerable<(int Start, int End)> Boxes(byte[] file, int start, int end, params string[] path)
    {
        int at = start;
        while (at + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));
            int header = 8;
            if (size == 1 && at + 16 <= end)
            {
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(file.AsSpan(at + 8));
                header = 16;
            }
            else if (size == 0)
            {
                size = end - at;
            }

            if (size < header || at + size > end)
                yield break;

            int contentEnd = (int)(at + size);
            if (Encoding.ASCII.GetString(file, at + 4, 4) == path[0])
            {
                if (path.Length == 1)
                    yield return (at + header, contentEnd);
                else
                    foreach (var inner in Boxes(file, at + header, contentEnd, path[1..]))
                        yield return inner;
            }

            at = contentEnd;
        }
    }
}
