namespace RALBENOR.ViewModels.Show;

/// <summary>
/// Lets child controls ask the parent factory for information about a fixture.
/// </summary>
public interface IFixtureInformation
{
    // Parent specialty factories wire a handler when a source control addresses MixedLight-or-finer
    event EventHandler<FixtureInformationEventArgs>? GetInformation;

    // Raise an event that the parent specialty factory will handle
    void OnGetInformation(FixtureInformationEventArgs e);
}
