using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Rendering.Stage;
using RALBENOR.Services;
using System.Numerics;

namespace RALBENOR.Visualiser;

/// <summary>Works out the pan/tilt aims that point fixtures at a spot on the 3D stage, with the
/// visualiser shown so that it can answer which way each beam carries.</summary>
public sealed partial class SpotAim
{
    /// <summary>
    /// Only the first pan and tilt channel of a fixture is read; any further pan or tilt channel is
    /// left out of the aim.
    /// </summary>
    private static readonly PaletteChannel Pan = new(ChannelType.Pan, 0);
    private static readonly PaletteChannel Tilt = new(ChannelType.Tilt, 0);

    private readonly Lazy<IVisualiserAim> _visualiser;
    private readonly IFixturePresenterCache _presenters;
    private readonly VisualiserOnScreen _onScreen;

    public SpotAim(Lazy<IVisualiserAim> visualiser, IFixturePresenterCache presenters, VisualiserOnScreen onScreen)
    {
        _visualiser = visualiser;
        _presenters = presenters;
        _onScreen = onScreen;
    }

    /// <summary>Shows the visualiser, then works out the aims at <paramref name="spot"/> for the given fixtures.</summary>
    /// <returns>An empty set when the visualiser could not be shown; the drop is then refused with it,
    /// rather than sending aims at fixtures the visualiser is not drawing.</returns>
    public async Task<IReadOnlyDictionary<Guid, PaletteValue>> AimsAtAsync(Vector3 spot, IReadOnlyCollection<Guid> fixtures,
        Func<Guid, PaletteValue> heldAim)
    {
        // Nothing is aimed until the visualiser is on screen, since the aims depend on how it
        // draws each fixture.
        if (!await _onScreen.ShowAsync())
            return new Dictionary<Guid, PaletteValue>();

        // Past this point the visualiser is showing, so every fixture asked for can be aimed from
        // what it draws.
        return AimsAt(spot, fixtures, heldAim);
    }

    /// <summary>The pan/tilt, in degrees, that an aim's pan and tilt channels give one fixture with the
    /// given ranges; a missing channel or aim counts as zero.</summary>
    private static PanTilt Beam(PaletteValue aim, float panRange, float tiltRange) => new(
        aim != null && aim.Channels.TryGetValue(Pan, out var pan) ? PanTiltScale.ToDegrees((float)pan, panRange) : 0f,
        aim != null && aim.Channels.TryGetValue(Tilt, out var tilt) ? PanTiltScale.ToDegrees((float)tilt, tiltRange) : 0f);
}
