namespace RALBENOR.Mutations;

/// <summary>
/// A show mutation written by the playback clock (program fades); it always reaches the show and
/// is never logged.
/// </summary>
public interface ITickMutation : IShowMutation
{
}
