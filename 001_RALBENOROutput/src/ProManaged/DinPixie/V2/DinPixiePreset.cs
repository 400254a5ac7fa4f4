using System.Collections.Generic;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>One element of a <see cref="DinPixiePreset"/>.</summary>
/// <param name="Id">Setting id to apply.</param>
/// <param name="Output">Output to apply to.</param>
/// <param name="Value">Value to apply.</param>
public sealed record DinPixiePresetSet(ushort Id, byte Output, uint Value);

/// <summary>One V2 preset - an ordered set of apply frames.</summary>
/// <param name="Value">Preset parameter.</param>
/// <param name="Key">Command-API key (e.g. "drone1").</param>
/// <param name="Name">Command-API name (e.g. "Drone1").</param>
/// <param name="Sets">Ordered apply frames, exactly as the API lists them.</param>
public sealed record DinPixiePreset(int Value, string Key, string Name, IReadOnlyList<DinPixiePresetSet> Sets);
