/*
 * Builds the editor's fixed layout once, as a static tree of sections, lines and rows keyed by
 * setting id, and derives two lookups from it. The private Section, Line and Row helpers fill in
 * label keys through SettingLabelKey and SectionLabelKey, and give each line a minimum field width
 * of 200 that single lines raise with a with expression. NeverShown and ShownWhen read Sections
 * during type initialization, and static initializers run in textual order, so they must stay
 * declared after Sections or they would see it as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// Where the settings live in the editor: the sections, the lines within each section and the rows
/// on each line, in the order they are shown.
/// </summary>
public static class DinPixieV2Layout
{
    /// <summary>
    /// The source section puts this setting beside setting 16 on its first line.
    /// </summary>
    public const ushort LiveSourceSettingId = 17;

    /// <summary>
    /// Unlike the DMX source keys below, these keys map to no DMX inputs.
    /// </summary>
    public const string UsbSourceKey = "source.usb";
    public const string ShowSourceKey = "source.show";

    // The DMX inputs each of these sources drives.
    public static IReadOnlyDictionary<string, IReadOnlyList<int>> DmxInputsBySourceKey { get; } =
        new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal)
        {
            ["source.dmx1"] = new[] { 0 },
            ["source.dmx2"] = new[] { 1 },
            ["source.dmx_both"] = new[] { 0, 1 },
        };

    /// <summary>
    /// Order here is display order. For example, the source section gets the explicit label key
    /// DinPixieV2_Section_signal rather than the derived DinPixieV2_Section_source; its first line
    /// holds rows 16 and 17 at width 240, and its second line holds row 19 at the default 200.
    /// </summary>
    public static IReadOnlyList<DinPixieV2LayoutSection> Sections { get; } = new[]
    {
        Section("source", "DinPixieV2_Section_signal", false,
            Line(Row(16), Row(LiveSourceSettingId)) with { MinFieldWidth = 240d },
            Line(19)),
        Section("show", false, Line(80, 81) with { MinFieldWidth = 160d }),
        Section("strip", false, Line(48, 49)),
        Section("signal_loss", true,
            Line(Row(18, "DinPixieV2_Config_SignalLossSummary", repositions: false))),
        Section("dmx", true,
            Line(Row(32, resetsOnSelection: false), Row(33), Row(34, "DinPixieV2_Config_GroupSummary"))
                with { MinFieldWidth = 160d }),
        Section("chip", true,
            Line(Row(50, "DinPixieV2_Config_ChipSummary")),
            Line(Row(51, "DinPixieV2_Config_ChipSummary"), Row(52), Row(53)) with { MinFieldWidth = 160d },
            Line(Row(54, "DinPixieV2_Config_ChipSummary")),
            Line(55, 56, 57, 58)),
        Section("custom", true,
            Line(Row(64, "DinPixieV2_Config_CustomSummary", repositions: false)),
            Line(Row(67, parentSettingId: 64), Row(65, parentSettingId: 64), Row(66, parentSettingId: 64), Row(68, parentSettingId: 64))
                with { MinFieldWidth = 240d })
    };

    // Settings whose rows are never shown in the editor.
    public static IReadOnlySet<ushort> NeverShown { get; } =
        Sections.SelectMany(s => s.Rows).Where(r => r.NeverShown).Select(r => r.SettingId).ToHashSet();

    // Rows whose visibility follows one other setting, by the setting they follow.
    public static IReadOnlyDictionary<ushort, ushort> ShownWhen { get; } =
        Sections.SelectMany(s => s.Rows).Where(r => r.ShownWhen.HasValue)
            .ToDictionary(r => r.SettingId, r => r.ShownWhen!.Value);

    /// <summary>
    /// X4 pads to four uppercase hex digits, so 17 gives DinPixieV2_Setting_0x0011 and 80 gives
    /// DinPixieV2_Setting_0x0050.
    /// </summary>
    public static string SettingLabelKey(ushort settingId) => $"DinPixieV2_Setting_0x{settingId:X4}";

    public static string SectionLabelKey(string sectionKey) => $"DinPixieV2_Section_{sectionKey}";

    /// <summary>
    /// Derives the label from the key, so "dmx" gets DinPixieV2_Section_dmx.
    /// </summary>
    private static DinPixieV2LayoutSection Section(string key, bool alwaysVisible, params DinPixieV2LayoutLine[] lines) =>
        new(key, SectionLabelKey(key), lines, alwaysVisible);

    /// <summary>
    /// Takes the label key as given instead of deriving it from the key.
    /// </summary>
    private static DinPixieV2LayoutSection Section(string key, string label, bool alwaysVisible, params DinPixieV2LayoutLine[] lines) =>
        new(key, label, lines, alwaysVisible);

    /// <summary>
    /// Each id becomes a row with every Row default.
    /// </summary>
    private static DinPixieV2LayoutLine Line(params ushort[] settingIds) => new(settingIds.Select(id => Row(id)).ToArray(), 200d);

    private static DinPixieV2LayoutLine Line(params DinPixieV2LayoutRow[] rows) => new(rows, 200d);

    /// <summary>
    /// The derived label key is always passed; labelKeyOverride travels beside it rather than
    /// replacing it.
    /// </summary>
    private static DinPixieV2LayoutRow Row(ushort settingId, string? labelKeyOverride = null, bool resetsOnSelection = true,
        bool repositions = true, ushort? parentSettingId = null, bool staticRow = false) =>
        new(settingId, SettingLabelKey(settingId), labelKeyOverride, resetsOnSelection, repositions, parentSettingId, staticRow);
}
