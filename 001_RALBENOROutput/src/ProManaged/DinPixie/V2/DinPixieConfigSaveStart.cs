namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// The outcome of starting a config save: either the submitted operation or a refusal of an
/// unencodable request.
/// </summary>
public sealed record DinPixieConfigSaveStart
{
    /// <summary>
    /// Private so that only the two factories can build it, which keeps exactly one of operation
    /// and refusal set.
    /// </summary>
    private DinPixieConfigSaveStart(IDinPixieOperation? operation, DinPixieInvalidValue? refused)
    {
        Operation = operation;
        Refused = refused;
    }

    /// <summary>The submitted save, or null when the request was refused.</summary>
    public IDinPixieOperation? Operation { get; }
    /// <summary>
    /// The value that could not be encoded, or null when the save was started.
    /// </summary>
    public DinPixieInvalidValue? Refused { get; }

    public static DinPixieConfigSaveStart Started(IDinPixieOperation operation) =>
        new(operation ?? throw new ArgumentNullException(nameof(operation)), null);

    /// <summary>
    /// A refused request leaves Operation null, which is how callers tell the two outcomes apart.
    /// </summary>
    public static DinPixieConfigSaveStart Refuse(DinPixieInvalidValue invalid) => new(null, invalid);
}
