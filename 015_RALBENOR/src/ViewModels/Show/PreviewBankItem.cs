using System.Collections.Generic;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// A named bank in the Programs Preview Window tree
/// </summary>
public sealed record PreviewBankItem(string Name, IReadOnlyList<PreviewProgramItem> Programs);
