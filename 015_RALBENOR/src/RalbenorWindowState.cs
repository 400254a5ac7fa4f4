/*
 * Record of a window's size, integer screen position and last-shown text, set only through
 * initializers or with-expressions.
 */
using System.Diagnostics.CodeAnalysis;

namespace RALBENOR;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public record RalbenorWindowState
{
    public double Width { get; init; }
    
    public double Height { get; init; }
    
    public int PositionX { get; init; }
    
    public int PositionY { get; init; }
    
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string LastShow { get; init; } = string.Empty;
}
