namespace RALBENOR.Visualiser;

/// <summary>
/// Which surfaces of the main area are visible: the faders, the visualiser or the quick start.
/// </summary>
/// <remarks>
/// The decision is pure and kept in memory; the callers supply the state it depends on.
/// </remarks>
public readonly record struct MainAreaVisibility(bool Faders, bool Visualiser, bool QuickStart)
{
    /// <summary>No surface is shown; used when the main area is not on screen.</summary>
    public static readonly MainAreaVisibility Hidden = new(false, false, false);

    /// <summary>Decides which surface the main area shows.</summary>
    /// <remarks>
    /// Off the main area, <see cref="Hidden"/> is returned. The visualiser wins when it is wanted and can be
    /// shown; otherwise the faders show when there are fixtures or automation learning is active; otherwise
    /// the quick start shows.
    /// </remarks>
    /// <param name="onMain">Whether the main area is on screen.</param>
    /// <param name="hasFixtures">Whether the selected link has fixtures to show.</param>
    /// <param name="automationLearning">Whether automation learning is active.</param>
    /// <param name="visualiserWanted">Whether the visualiser is wanted at all.</param>
    public static MainAreaVisibility Decide(bool onMain, bool hasFixtures, bool automationLearning, bool visualiserWanted)
    {
        if (!onMain) return Hidden;
        // The visualiser needs fixtures, so wanting it without fixtures falls through to the
        // faders or the quick start.
        bool visualiser = visualiserWanted && CanShowVisualiser(hasFixtures);
        // Automation learning keeps the faders up even with no fixtures, since learning works
        // through them.
        bool faders = !visualiser && (hasFixtures || automationLearning);
        // Exactly one surface is true on the main area; the quick start only shows when neither
        // other surface does.
        return new MainAreaVisibility(faders, visualiser, !faders && !visualiser);
    }

    /// <summary>Whether the visualiser can be shown at all: the selected link has fixtures to show.</summary>
    public static bool CanShowVisualiser(bool hasFixtures) => hasFixtures;

    /// <summary>Whether the switch between faders and visualiser is shown: only when one of them is up.</summary>
    public bool SwitchShown => Faders || Visualiser;
}
