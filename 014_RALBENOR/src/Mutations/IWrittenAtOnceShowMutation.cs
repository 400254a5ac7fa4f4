namespace RALBENOR.Mutations;

/// <summary>
/// A show mutation that bypasses the deferred write path (masters); user writes of it are
/// published on <see cref="IMutationDispatcher.WrittenAtOnce"/>.
/// </summary>
public interface IWrittenAtOnceShowMutation : IShowMutation
{
}
