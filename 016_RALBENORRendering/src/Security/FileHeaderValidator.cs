namespace RALBENOR.Rendering.Security;

// Refuses a file whose first bytes are not those of a format the source can decode, so a renamed file fails here
// rather than inside the decoder.
public static class FileHeaderValidator
{
    // The image formats the image decoder reads that carry a signature: PNG, JPEG, GIF, BMP, PSD and Radiance HDR.
    private static readonly byte[][] ImageSignatures =
    [
        [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A],
        [0xFF, 0xD8, 0xFF],
        "GIF8"u8.ToArray(),
        "BM"u8.ToArray(),
        "8BPS"u8.ToArray(),
        "#?"u8.ToArray(),
    ];

    // The QuickTime / ISO base media boxes a MOV or MP4 file can open with (at byte 4, after the box size).
    private static readonly byte[][] MovieBoxes =
    [
        "ftyp"u8.ToArray(), "moov"u8.ToArray(), "mdat"u8.ToArray(), "wide"u8.ToArray(), "free"u8.ToArray(), "skip"u8.ToArray(),
    ];

    public static void ValidateImageFile(string path)
    {
        ReadOnlySpan<byte> head = ReadHead(path);
        foreach (byte[] signature in ImageSignatures)
            if (head.StartsWith(signature))
                return;
        throw new InvalidDataException($"Not an image file: {path}");
    }

    public static void ValidateVideoFile(string path)
    {
        ReadOnlySpan<byte> head = ReadHead(path);
        if (head.Length >= 8)
            foreach (byte[] box in MovieBoxes)
                if (head.Slice(4, 4).SequenceEqual(box))
                    return;
        throw new InvalidDataException($"Not a video file: {path}");
    }

    private static byte[] ReadHead(string path)
    {
        var head = new byte[16];
        using FileStream stream = File.OpenRead(path);
        int read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        return head[..read];
    }
}
