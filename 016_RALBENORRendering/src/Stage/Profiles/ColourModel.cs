namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// How a mover's DMX colour channels compose into a beam colour.
/// </summary>
public enum ColourModel
{
    /// <summary>No colour mixing — colour comes from wheel channels.</summary>
    None,

    /// <summary>Additive R/G/B channels.</summary>
    Rgb,

    /// <summary>Additive R/G/B plus a white emitter.</summary>
    Rgbw,

    /// <summary>Subtractive Cyan/Magenta/Yellow channels.</summary>
    Cmy,
    Mono,
}
