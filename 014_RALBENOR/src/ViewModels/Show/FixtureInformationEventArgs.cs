namespace RALBENOR.ViewModels.Show;

/// <summary>
/// A fixture's name, fader mapping names and id, raised to the fixture editor when a fixture is
/// picked or dragged; grid items come from the DMX address grid.
/// </summary>
public sealed class FixtureInformationEventArgs(string name, string[] channels, Guid fixtureId, bool isGridItem = false) : EventArgs
{
    public string Name { get; } = name;

    public string[] Channels { get; } = channels;

    public Guid FixtureId { get; } = fixtureId;

    public bool IsGridItem { get; } = isGridItem;
}
