namespace RALBENOR.Data.Palettes;

/// <summary>Whether a value applies exactly, or only as the nearest gel a fixture carries.</summary>
public readonly record struct ApplyQuality(string? ClosestGel)
{
    /// <summary>Applies exactly, every channel the value holds reaching its fixture.</summary>
    public static ApplyQuality Exact => default;
}
