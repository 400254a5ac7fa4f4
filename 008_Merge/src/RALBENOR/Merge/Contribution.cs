namespace RALBENOR.Merge;

/// <summary>
/// Lightweight struct representing a single channel contribution.
/// Designed for minimal allocation and cache-friendly iteration.
/// </summary>
public readonly record struct Contribution(
    int UniverseId,
    int ChannelId,
    byte Value,
    int Priority,
    BlendMode BlendMode,
    long Timestamp,
    SourceType Source,
    int SourceInstance = 0)
{
    /// <summary>
    /// Priority applied by Create; contributions compare priorities per channel, so a source
    /// wanting to override this must use a larger value.
    /// </summary>
    public const int DefaultPriority = 100;

    public const int PriorityProgrammer = ContributorPriority.Programmer;
    public const int PriorityVstBase = ContributorPriority.Vst;

    /// <summary>
    /// Creates an LTP contribution with the default priority.
    /// </summary>
    
    public static Contribution Create(
        int universeId,
        int channelId,
        byte value,
        SourceType source,
        int sourceInstance = 0) =>
        new(
            universeId,
            channelId,
            value,
            DefaultPriority,
            BlendMode.Ltp,
            Environment.TickCount64,
            source,
            sourceInstance);

    /// <summary>
    /// Creates an HTP contribution with an explicit priority.
    /// </summary>
    public static Contribution CreateHtp(
        int universeId,
        int channelId,
        byte value,
        int priority,
        SourceType source,
        int sourceInstance = 0) =>
        new(
            universeId,
            channelId,
            value,
            priority,
            BlendMode.Htp,
            Environment.TickCount64,
            source,
            sourceInstance);
}
