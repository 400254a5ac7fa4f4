namespace RALBENOR.Mutations;

/// <summary>
/// A show mutation that only moves playback (active bank/program, transitions, routings). It
/// always reaches the show and is never logged as an unsaved change.
/// </summary>
public interface INavigationMutation : IShowMutation
{
}
