using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// A DIN Pixie 2 standalone show.
/// </summary>
/// <param name="Header">The edited show header.</param>
/// <param name="DurationMs">The total SHO2 duration in milliseconds.</param>
/// <param name="Image">The edited persistent SHO2 image.</param>
public sealed record DinPixieV2Show(
    DinPixieShowHeader Header,
    uint DurationMs,
    DinPixieShowImage Image);

/// <summary>
/// The result of preparing a standalone show.
/// </summary>
/// <param name="Show">
/// The persistent show representation, or <see langword="null"/> when the
/// operation was refused.
/// </param>
/// <param name="Refusal">The reason the operation was refused.</param>
/// <param name="Detail">A short human-readable summary.</param>
public sealed record DinPixieV2ShowPreparation(
    DinPixieV2Show? Show,
    DinPixieV2ShowRefusal Refusal,
    string? Detail)
{
    /// <summary>
    /// Gets a value indicating whether the operation produced no show image.
    /// </summary>
    public bool IsRefused => Show is null;
}

/// <summary>
/// The bounded result of a configuration change.
/// </summary>
/// <param name="Outcome">The coarse result category.</param>
/// <param name="Result">The exact device response, when one was received.</param>
/// <param name="Refused">The refused field, when the value was invalid.</param>
/// <param name="Stored">The stored configuration, when one was supplied.</param>
/// <param name="Detail">A short human-readable summary.</param>
public sealed record DinPixieV2ConfigChange(
    DinPixieV2ConfigChangeOutcome Outcome,
    DinPixieOperationResult? Result = null,
    DinPixieInvalidValue? Refused = null,
    DinPixieConfigValues? Stored = null,
    string? Detail = null);

/// <summary>
/// The bounded result of an installed-show test command.
/// </summary>
/// <param name="Outcome">The coarse command category.</param>
/// <param name="Status">The device status byte, when known.</param>
/// <param name="Detail">A short human-readable summary.</param>
public sealed record DinPixieV2ShowTest(
    DinPixieV2ShowTestOutcome Outcome,
    byte Status = 0,
    string? Detail = null);
