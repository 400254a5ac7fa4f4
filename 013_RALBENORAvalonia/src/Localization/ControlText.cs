/*
 * Names the localizable control strings as bare keys and publishes their translations into a
 * resource dictionary under a prefixed key. It also reads those translations back when needed. Get
 * finds a translation only after Publish has written into a dictionary the current application can
 * resolve; otherwise it returns the bare key. Format applies culture-aware placeholders to
 * whatever text Get returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Localization;

public static class ControlText
{
    /// <summary>
    /// ResourceKey prepends this to every key, so "Close" is stored as "Loc.Close".
    /// </summary>
    public const string Prefix = "Loc.";
    /// <summary>
    /// Most keys equal their constant's name through nameof, and that string is both what localize
    /// receives and the suffix of the resource key.
    /// </summary>
    public const string SelectPlaceholder = nameof(SelectPlaceholder);
    public const string ClearSearch = nameof(ClearSearch);
    public const string DragToReorder = nameof(DragToReorder);
    public const string Delete = nameof(Delete);
    public const string Rename = nameof(Rename);
    public const string Close = nameof(Close);
    public const string Default = nameof(Default);
    public const string ClosePanel = nameof(ClosePanel);
    public const string HelpAndTips = nameof(HelpAndTips);
    public const string HelpWhatItDoes = nameof(HelpWhatItDoes);
    public const string HelpTips = nameof(HelpTips);
    public const string DockAddPanel = nameof(DockAddPanel);
    public const string DockResetLayout = nameof(DockResetLayout);
    public const string DockZoneLeft = nameof(DockZoneLeft);
    public const string DockZoneRight = nameof(DockZoneRight);
    public const string DockZoneBottom = nameof(DockZoneBottom);
    public const string TutorialDontShowOnStartup = nameof(TutorialDontShowOnStartup);
    public const string TutorialSkipTour = nameof(TutorialSkipTour);
    /// <summary>
    /// Here the value differs from the constant name: TutorialBack is localized and looked up as
    /// "SettingsBackButton", so editing this string changes which translation appears.
    /// </summary>
    public const string TutorialBack = "SettingsBackButton";
    public const string TutorialNext = nameof(TutorialNext);
    public const string TutorialFinish = nameof(TutorialFinish);
    public const string TutorialStepCounter = nameof(TutorialStepCounter);
    /// <summary>
    /// SelectedCount is likewise looked up as "CustomFixturesSelectedCount", not as its own name.
    /// </summary>
    public const string SelectedCount = "CustomFixturesSelectedCount";
    public const string DragGhostOverflow = nameof(DragGhostOverflow);
    public const string LedGroupFixtureCount = nameof(LedGroupFixtureCount);
    public const string LedSelectedPixelCount = nameof(LedSelectedPixelCount);
    public const string CustomFixturesModeCount = nameof(CustomFixturesModeCount);
    public const string BeatListening = nameof(BeatListening);
    public const string BeatBandSubBass = nameof(BeatBandSubBass);
    public const string BeatBandKick = nameof(BeatBandKick);
    public const string BeatBandLowMid = nameof(BeatBandLowMid);
    public const string BeatBandMid = nameof(BeatBandMid);
    public const string BeatBandUpperMid = nameof(BeatBandUpperMid);
    public const string BeatBandHigh = nameof(BeatBandHigh);
    public const string ColorGray = nameof(ColorGray);
    public const string ColorBrown = nameof(ColorBrown);
    public const string ColorOrange = nameof(ColorOrange);
    public const string ColorYellow = nameof(ColorYellow);
    public const string ColorGreen = nameof(ColorGreen);
    public const string ColorBlue = nameof(ColorBlue);
    public const string ColorPurple = nameof(ColorPurple);
    public const string ColorPink = nameof(ColorPink);
    public const string ColorRed = nameof(ColorRed);
    public const string FixtureInfoFaderMappings = nameof(FixtureInfoFaderMappings);
    public const string FixtureInfoMappingStart = nameof(FixtureInfoMappingStart);
    public const string FixtureInfoMappingEnd = nameof(FixtureInfoMappingEnd);
    public const string CustomFixturesMenuEdit = nameof(CustomFixturesMenuEdit);
    public const string Duplicate = nameof(Duplicate);
    public const string Export = nameof(Export);

    /// <summary>
    /// Only keys in this list are published, so a constant added above but left out here is never
    /// written, and Get returns the bare key for it.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
    [
        SelectPlaceholder,
        ClearSearch,
        DragToReorder,
        Delete,
        Rename,
        Close,
        Default,
        ClosePanel,
        HelpAndTips,
        HelpWhatItDoes,
        HelpTips,
        DockAddPanel,
        DockResetLayout,
        DockZoneLeft,
        DockZoneRight,
        DockZoneBottom,
        TutorialDontShowOnStartup,
        TutorialSkipTour,
        TutorialBack,
        TutorialNext,
        TutorialFinish,
        TutorialStepCounter,
        SelectedCount,
        DragGhostOverflow,
        LedGroupFixtureCount,
        LedSelectedPixelCount,
        CustomFixturesModeCount,
        BeatListening,
        BeatBandSubBass,
        BeatBandKick,
        BeatBandLowMid,
        BeatBandMid,
        BeatBandUpperMid,
        BeatBandHigh,
        ColorGray,
        ColorBrown,
        ColorOrange,
        ColorYellow,
        ColorGreen,
        ColorBlue,
        ColorPurple,
        ColorPink,
        ColorRed,
        FixtureInfoFaderMappings,
        FixtureInfoMappingStart,
        FixtureInfoMappingEnd,
        CustomFixturesMenuEdit,
        Duplicate,
        Export
    ];

    /// <summary>
    /// Example: ResourceKey("Delete") returns "Loc.Delete".
    /// </summary>
    public static string ResourceKey(string key)
    {
        return Prefix + key;
    }

    /// <summary>
    /// Writes localize(key) for every listed key, overwriting any entry already stored under the
    /// same prefixed key, so a second call replaces all of them with fresh results.
    /// </summary>
    public static void Publish(IResourceDictionary resources, Func<string, string> localize)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(localize);

        foreach (var key in Keys)
            resources[ResourceKey(key)] = localize(key);
    }

    /// <summary>
    /// Looks up the prefixed key with no theme variant. If there is no application, the resource is
    /// missing or it isn't a string, the key itself comes back, for example "Close".
    /// </summary>
    public static string Get(string key)
    {
        var application = Application.Current;
        return application is not null &&
               application.TryGetResource(ResourceKey(key), null, out var resource) &&
               resource is string text
            ? text
            : key;
    }

    /// <summary>
    /// Formats with the current culture. A missing translation formats the raw key instead, and a
    /// translation with malformed placeholders makes string.Format throw FormatException.
    /// </summary>
    public static string Format(string key, params object?[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
