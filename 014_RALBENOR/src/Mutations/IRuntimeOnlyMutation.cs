namespace RALBENOR.Mutations;

/// <summary>
/// A mutation that records runtime facts (for example a device's reported firmware): it is applied
/// but never logged as an unsaved change.
/// </summary>
public interface IRuntimeOnlyMutation
{
}
