using System.Collections.Generic;

namespace RALBENOR.Avalonia.Views;

/// <summary>
/// A help topic's content (title, body, tip list) expressed as
/// translation keys. Pure data.
/// </summary>
public sealed record HelpTopicDef(string TitleKey, string BodyKey, IReadOnlyList<string> TipKeys);
