/*
 * Groups three init-only wait durations with defaults, and a with-expression can change one of
 * them while keeping the others.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

public sealed record DinPixieFirmwareUpdateTimings
{
  public TimeSpan EnterBootloader { get; init; } = TimeSpan.FromSeconds(21);

  public TimeSpan Restart { get; init; } = TimeSpan.FromSeconds(35);

  public TimeSpan PresenceSettle { get; init; } = TimeSpan.FromSeconds(5);
}
