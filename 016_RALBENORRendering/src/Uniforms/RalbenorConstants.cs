namespace RALBENOR.Rendering.Uniforms;

// The resolution a scene falls back to when its target reports no size (the 1920x1080 the other scenes fall back to).
public static class RalbenorConstants
{
    public const int DefaultRenderWidth = 1920;

    public const int DefaultRenderHeight = 1080;
}
