namespace RALBENOR.Rendering.Security;

// Checks a file a source is asked to open before anything reads it.
public static class InputValidator
{
    // The full path of an existing file; a relative path is taken from the given base directory, or else the current one.
    public static string ValidateFilePath(string path, string? baseDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string fullPath = baseDirectory is null ? Path.GetFullPath(path) : Path.GetFullPath(path, baseDirectory);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"File not found: {fullPath}", fullPath);
        return fullPath;
    }

    // An empty file or one over the limit is refused. Without a limit the file must fit the largest array (int.MaxValue
    // bytes), since an image is read whole into memory to be decoded.
    public static void ValidateFileSize(string path, long maxBytes = int.MaxValue)
    {
        long length = new FileInfo(path).Length;
        if (length == 0)
            throw new InvalidDataException($"File is empty: {path}");
        if (length > maxBytes)
            throw new InvalidDataException($"File is {length} bytes, over the {maxBytes} bytes allowed: {path}");
    }
}
