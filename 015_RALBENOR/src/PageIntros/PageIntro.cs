using System.Collections.Generic;
using RALBENOR.Data;

namespace RALBENOR.PageIntros;

/// <summary>
/// One page intro popup: a short description of a page, with a title over a list of rows.
/// </summary>
/// <remarks>
/// Keep <paramref name="Id"/> stable and add new intros instead of editing old ones. Seen intros are
/// recorded by their Id in Preferences.ShownMessages; a renamed intro appears again.
/// </remarks>
public sealed record PageIntro(
    /// <summary>Stable id, also stored in Preferences.ShownMessages; must not change.</summary>
    string Id,
    TabsType Page,
    string TitleKey,
    IReadOnlyList<IntroRow> Rows);

/// <summary>One row of a page intro: an icon, a title and a short text.</summary>
public sealed record IntroRow(
    string Icon,
    IntroAccent Accent,
    string TitleKey,
    string BodyKey);
