using RALBENOR.Rendering.Stage.Profiles;

namespace RALBENOR.Rendering.Stage;

// The LED pitch of the standard strips the visualiser builds: a flat strip lays down as many LEDs per metre as the classifier gives a strip by default.
public static class StandardStrip
{
    // LEDs per metre of a flat strip.
    public const int Flat = (int)FixtureKindClassifier.StripLedsPerMetre;
}
