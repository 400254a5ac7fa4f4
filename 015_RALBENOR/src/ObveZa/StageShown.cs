namespace RALBENOR.ObveZa;

/// <summary>
/// The light of the moving head together with whether the strobe currently shows it
/// (<see cref="Lit"/> false while the strobe rests).
/// </summary>
public readonly record struct StageShown(StageLightState Light, bool Lit);
