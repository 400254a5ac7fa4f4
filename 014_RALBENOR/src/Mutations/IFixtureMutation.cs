using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

/// <summary>
/// A mutation of the fixture store (<see cref="FixtureStoreState"/>): patched fixtures and groups.
/// </summary>
public interface IFixtureMutation : IMutation<FixtureStoreState>
{
}
