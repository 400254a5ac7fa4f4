namespace RALBENOR.Rendering.Models;

/// <summary>
/// Type of content source.
/// </summary>
public enum SourceType
{
    /// <summary>
    /// None is the first member and so the default value of an unassigned source type.
    /// </summary>
    None,
    Shader,
    Video,
    NDI,
    Image,
    Pixel
}
