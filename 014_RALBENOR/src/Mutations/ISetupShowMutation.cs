namespace RALBENOR.Mutations;

/// <summary>
/// A show mutation that edits the show's structure or setup (banks, programs, names, bindings,
/// layout). It always reaches the show and is logged as an unsaved change in any mode.
/// </summary>
public interface ISetupShowMutation : IShowMutation
{
}
