/*
 * Raises GetInformation with a FixtureInformation payload through OnGetInformation.
 */
namespace RALBENOR.Data.Fixtures;

public interface IFixtureInformationResolver
{
    public event EventHandler<FixtureInformation> GetInformation;

    void OnGetInformation(FixtureInformation e);
}
