using System.Diagnostics.CodeAnalysis;

namespace RALBENOR.ViewModels.Controls;

/// <summary>
/// Row in a single fader-mapping table. Carries the preset name + the DMX byte
/// range it occupies on the channel.
/// </summary>
public sealed record FaderMappingRow(
    [AllowNull] string Name,
    byte Start,
    byte End);
