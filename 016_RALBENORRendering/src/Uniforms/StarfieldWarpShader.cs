namespace RALBENOR.Rendering.Uniforms;

// Where the starfield warp scene's shaders are found, named as the sibling Vulkan scenes name theirs, and the edge of
// the noise lookup texture it samples (the noise generator's texture).
public static class StarfieldWarpShader
{
    public const string Folder = "Shaders/Vulkan";

    public const string VertexPath = "starfield_warp.vert.spv";

    public const string FragmentPath = "starfield_warp.frag.spv";

    public const int LookupSize = NoiseGenerator.TextureWidth;
}
