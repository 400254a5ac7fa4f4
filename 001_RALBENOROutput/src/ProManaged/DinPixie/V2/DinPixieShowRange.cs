namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// A range of SHO2 step indices.
/// </summary>
/// <param name="First">The first step index in the range.</param>
/// <param name="Count">The number of steps in the range.</param>
public readonly record struct DinPixieShowRange(byte First, byte Count);
