using System.Collections.Generic;
using RALBENOR.Data;

namespace RALBENOR.PageIntros;

/// <summary>
/// The known intros. One is shown per page; when several exist for a page, the later added one wins.
/// </summary>
public static class PageIntroRegistry
{
    /// <summary>The prefix of the intro ids.</summary>
    public const string IdPrefix = "intro/";

    /// <summary>All known intros.</summary>
    public static readonly IReadOnlyList<PageIntro> All =
    [
        new PageIntro(
            "intro/programs/2026-11",
            TabsType.Programs,
            "ProgramsIntroTitle",
            [
                new IntroRow("fa-solid fa-eye", IntroAccent.Green, "ProgramsIntroLookTitle", "ProgramsIntroLookBody"),
                new IntroRow("fa-solid fa-layer-group", IntroAccent.Purple, "ProgramsIntroShowsTitle", "ProgramsIntroShowsBody"),
                new IntroRow("fa-solid fa-star", IntroAccent.Yellow, "ProgramsIntroStartupTitle", "ProgramsIntroStartupBody"),
            ]),
    ];
}
