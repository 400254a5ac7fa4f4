namespace RALBENOR.Rendering.Security;

// The size a video file may have. The decoder reads a video as a stream rather than whole, so no size of its own bounds
// it: any file the file system holds is accepted.
public static class AppInputValidationPolicy
{
    public const long MaxVideoFileSizeBytes = long.MaxValue;
}
