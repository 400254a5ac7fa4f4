/*
 * Checks which show opens at start and the folder-name rules for shows. Names match
 * case-insensitively and results take the spelling from the show list. A pin follows a rename and
 * is cleared by a delete.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Shows;
using Xunit;

namespace RALBENOR.Tests.DataTests;

/// <summary>Which show opens at start (pin, then last used, then first) under the folder-name rules.</summary>
public class StartupShowTests
{
    [Fact]
    public void PinnedShow_Wins_ThenTheLastUsed_ThenTheFirst()
    {
        string[] shows = ["Club Night", "Wedding", "Theatre"];

        Assert.Equal("Wedding", StartupShowResolver.Resolve(shows, "WEDDING", "Theatre"));
        // The pin names no listed show, so the last-used name, matched regardless of case, is
        // returned as listed.
        Assert.Equal("Theatre", StartupShowResolver.Resolve(shows, "Gone", "theatre"));
        Assert.Equal("Club Night", StartupShowResolver.Resolve(shows, "", "Gone"));
        // With no shows at all nothing can open, whatever the pin and last-used names.
        Assert.Null(StartupShowResolver.Resolve([], "Wedding", "Wedding"));
    }

    [Fact]
    public void Pin_FollowsARename_AndIsClearedByADelete()
    {
        // The pin matches the old name regardless of case, so it moves to the new name.
        Assert.Equal("Gala", StartupShowResolver.PinAfterRename("wedding", "Wedding", "Gala"));
        Assert.Equal("Theatre", StartupShowResolver.PinAfterRename("Theatre", "Wedding", "Gala"));
        Assert.Equal(string.Empty, StartupShowResolver.PinAfterDelete("Wedding", "WEDDING"));
    }

    [Fact]
    public void ShowFolderNames_FollowTheWindowsRules()
    {
        Assert.True(FolderNames.IsValid("Club Night", out _));
        Assert.False(FolderNames.IsValid("Show.", out var trailing));
        Assert.Equal("trailing-dot-or-space", trailing);
        Assert.False(FolderNames.IsValid("a:b", out var chars));
        Assert.Equal("invalid-chars", chars);
        Assert.False(FolderNames.IsValid("con", out var reserved));
        Assert.Equal("reserved-name", reserved);
        // Numbering starts at 2; show(2) is taken regardless of case, so the first free name is
        // Show(3).
        Assert.Equal("Show(3)", FolderNames.FirstFree(["Show", "show(2)"], n => $"Show({n})", 2));
    }
}
