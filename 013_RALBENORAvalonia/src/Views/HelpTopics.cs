using System;
using System.Collections.Generic;

namespace RALBENOR.Avalonia.Views;

/// <summary>
/// Central registry of help topics, keyed by a case-insensitive topic ID.
/// Each topic refers to its _Title/_Body/_TipN translation keys.
/// </summary>
public static class HelpTopics
{
    /// <summary>
    /// Lookup ignores case, so "Palettes" and "palettes" name the same topic, and adding two IDs
    /// that differ only by case throws when the type is first used.
    /// </summary>
    private static readonly Dictionary<string, HelpTopicDef> _topics = new(StringComparer.OrdinalIgnoreCase)
    {
        ["canvas-settings"] = new HelpTopicDef(
            "Help_CanvasSettings_Title",
            "Help_CanvasSettings_Body",
            new[]
            {
                "Help_CanvasSettings_Tip1",
                "Help_CanvasSettings_Tip2",
                "Help_CanvasSettings_Tip3",
                "Help_CanvasSettings_Tip4"
            }),
        ["external-displays"] = new HelpTopicDef(
            "Help_ExternalDisplays_Title",
            "Help_ExternalDisplays_Body",
            new[]
            {
                "Help_ExternalDisplays_Tip1",
                "Help_ExternalDisplays_Tip2",
                "Help_ExternalDisplays_Tip3",
                "Help_ExternalDisplays_Tip4"
            }),
        ["palettes"] = new HelpTopicDef(
            "Help_Palettes_Title",
            "Help_Palettes_Body",
            new[]
            {
                "Help_Palettes_Tip1",
                "Help_Palettes_Tip2",
                "Help_Palettes_Tip3",
                "Help_Palettes_Tip4"
            })
    };

    /// <summary>Returns the topic for <paramref name="id"/>, or null if unknown.</summary>
    public static HelpTopicDef? TryGet(string? id)
        => id is { Length: > 0 } && _topics.TryGetValue(id, out var def) ? def : null;

    /// <summary>All topics keyed by stable ID.</summary>
    public static IReadOnlyDictionary<string, HelpTopicDef> All => _topics;

    /// <summary>
    /// Overwrites any existing topic with the same ID instead of throwing, so a later registration
    /// replaces an earlier one.
    /// </summary>
    internal static void Register(string id, HelpTopicDef def) => _topics[id] = def;

    /// <summary>Removes all topics.</summary>
    internal static void Clear() => _topics.Clear();
}
