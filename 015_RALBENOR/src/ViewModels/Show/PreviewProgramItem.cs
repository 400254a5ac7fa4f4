namespace RALBENOR.ViewModels.Show;

/// <summary>
/// A selectable program (MIDI preset) inside a bank preview
/// </summary>
public sealed record PreviewProgramItem(string Name);
