/*
 * Rectangle in 0–1 unit coordinates, and Full spans the whole area.
 */
namespace RALBENOR.Data.Models;

public readonly record struct NormalizedRect(float X, float Y, float Width, float Height)
{
    public static NormalizedRect Full => new(0f, 0f, 1f, 1f);

    /// <summary>
    /// The 1.000001 bound tolerates float rounding at the far edges.
    /// </summary>
    public bool IsValid =>
        X >= 0f && Y >= 0f && Width > 0f && Height > 0f &&
        X + Width <= 1.000001f && Y + Height <= 1.000001f;
}
