namespace RALBENOR.Rendering.Uniforms;

// The draw of a fullscreen scene: one triangle that covers the target, drawn once.
public static class RenderingConstants
{
    public const int FullscreenTriangleVertices = 3;

    public const int SingleInstance = 1;
}
