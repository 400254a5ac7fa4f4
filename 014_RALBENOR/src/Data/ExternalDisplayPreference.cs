/*
 * Immutable display setting that defaults to a 1920x1080 render size, with an option to merge all
 * canvases.
 */
namespace RALBENOR.Data;

public sealed record ExternalDisplayPreference
{
    public ExternalDisplayPreference()
    {
        RenderWidth = 1920;
        RenderHeight = 1080;
    }

    public int RenderWidth { get; init; }
    public int RenderHeight { get; init; }

    public bool MergeAllCanvases { get; init; }
}
