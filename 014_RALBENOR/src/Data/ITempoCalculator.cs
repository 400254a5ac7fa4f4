namespace RALBENOR.Data;

/// <summary>
/// Tap-tempo estimate (<see cref="TempoCalculator"/>).
/// </summary>
public interface ITempoCalculator
{
    IObservable<TimeInfo> TimeUpdated { get; }
    double AddOneBeat();
    void SetTempo(TimeInfo timeInfo);
}
