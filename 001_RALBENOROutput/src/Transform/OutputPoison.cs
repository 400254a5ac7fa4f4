namespace RALBENOR.Output.Transform;

/// <summary>
/// The output distortion read from the poison store for one frame: a channel offset and a drift
/// rate. The default (both zero) leaves the output untouched.
/// </summary>
public readonly record struct OutputPoison
{
    public int CalibrationOffset { get; init; }

    public double UniverseDriftRate { get; init; }
}
