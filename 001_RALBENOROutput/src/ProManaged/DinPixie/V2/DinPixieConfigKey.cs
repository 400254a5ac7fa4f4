namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Physical output coordinate for a configuration value or clamp entry.
/// </summary>
/// <param name="Id">Module id.</param>
/// <param name="Output">DIN-Pixie output number.</param>
public readonly record struct DinPixieConfigKey(ushort Id, byte Output);
