namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>A dragged tile and the index it lands on, handed to a reorder command.</summary>
public sealed record TileMove(object Item, int ToIndex);
