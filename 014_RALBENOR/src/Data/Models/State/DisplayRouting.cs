namespace RALBENOR.Data.Models.State;

public sealed record DisplayRouting
{
    /// <summary>
    /// The Id is fresh for each new instance, but a `with` copy keeps the source's Id. This lets an
    /// edited routing replace its original by Id.
    /// </summary>
    public Guid Id
    {
        get; init;
    } = Guid.NewGuid();
    public Guid CanvasId
    {
        get; init;
    } = Guid.Empty;
    public int MonitorIndex
    {
        get; init;
    }
    /// <summary>
    /// Both rectangles default to the full area, so a new routing maps the whole canvas onto the
    /// whole monitor.
    /// </summary>
    public NormalizedRect SourceRect
    {
        get; init;
    } = NormalizedRect.Full;
    public NormalizedRect TargetRect
    {
        get; init;
    } = NormalizedRect.Full;
    public DisplayRotation Rotation
    {
        get; init;
    }
    public bool HdrEnabled
    {
        get; init;
    }
    /// <summary>
    /// Enabled defaults to true, so a newly created routing is active.
    /// </summary>
    public bool Enabled
    {
        get; init;
    } = true;

    /// <summary>
    /// Explicit render-target width in pixels.
    /// </summary>
    public int RenderWidth
    {
        get; init;
    } = 1920;

    /// <summary>
    /// Explicit render-target height in pixels.
    /// </summary>
    public int RenderHeight
    {
        get; init;
    } = 1080;

    /// <summary>
    /// Mapping strategy for how the canvas is distributed onto the physical display.
    /// </summary>
    public RoutingMode Mode
    {
        get; init;
    } = RoutingMode.FollowActive;

    /// <summary>
    /// When true, merges the canvases into a single virtual space.
    /// </summary>
    public bool MergeAllCanvases
    {
        get; init;
    }
}
