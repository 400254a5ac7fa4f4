namespace RALBENOR.GDTF.Models.DmxModes;

using RALBENOR.GDTF.Values;

/// <summary>
/// Immutable. Represents a DMX channel in a DMX mode.
/// </summary>
public sealed record DmxChannel
{
  /// <summary>DMX channel offset(s). One element = 8-bit, two = 16-bit (coarse, fine).</summary>
  public required IReadOnlyList<int> Offset { get; init; }

  /// <summary>DMX break number (default 1).</summary>
  public int DmxBreak { get; init; } = 1;

  /// <summary>Geometry reference — determines which fixture head this channel belongs to.</summary>
  public required string Geometry { get; init; }

  /// <summary>Highlight DMX value (one-shot value when function receives no DMX).</summary>
  public DmxValue? Highlight { get; init; }

  /// <summary>Initial function reference (name of ChannelFunction).</summary>
  public string? InitialFunction { get; init; }

  /// <summary>Logical channel(s) containing Channel Functions.</summary>
  public IReadOnlyList<LogicalChannel> LogicalChannels { get; init; } = [];

  /// <summary>
  /// True if this channel uses 16-bit resolution (two offset values).
  /// </summary>
  public bool Is16Bit => Offset.Count >= 2;

  /// <summary>
  /// Primary (coarse) offset. For 8-bit channels, the only offset.
  /// For 16-bit channels, the coarse byte.
  /// </summary>
  public int PrimaryOffset => Offset.Count > 0 ? Offset[0] : 0;

  /// <summary>
  /// Fine byte offset — only valid if <see cref="Is16Bit"/> is true.
  /// </summary>
  public int? FineOffset => Offset.Count >= 2 ? Offset[1] : null;

  /// <summary>Returns all channel functions across all logical channels.</summary>
  public IEnumerable<ChannelFunction> GetAllFunctions() =>
    LogicalChannels.SelectMany(lc => lc.ChannelFunctions);

  /// <summary>Returns functions whose ModeMaster references the given channel name.</summary>
  public IEnumerable<ChannelFunction> GetFunctionsDependingOn(string masterChannel) =>
    GetAllFunctions().Where(f => f.ModeMaster == masterChannel);
}
