namespace RALBENOR.Data.Models.State;

/// <summary>
/// One parameter (knob) of a LED mapping scene: its value, and how an oscillator, audio or a DMX
/// remote channel drives it. The value is kept untyped; the saved form narrows it to a byte.
/// </summary>
public sealed record LedMappingSceneParameterState
{
    public string Name { get; init; } = string.Empty;
    public object? Value { get; init; }
    public int FormatVersion { get; init; }
    public int OscillatorFunc { get; init; }
    public int OscillatorSpeed { get; init; }
    public int OscillatorAmount { get; init; }
    public int OscillatorPhase { get; init; }
    public int OscillatorShape { get; init; } = 50;
    public bool AudioEnabled { get; init; }
    public int AudioBandIndex { get; init; }
    public int AudioLevel { get; init; }
    public int AudioAttack { get; init; }
    public int AudioRelease { get; init; }
    public bool DmxRemoteEnabled { get; init; }
    public int DmxRemoteUniverse { get; init; }
    public int DmxRemoteChannel { get; init; }
    public int ManagedByDmxAddress { get; init; }
}
