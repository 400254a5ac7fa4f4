/*
 * Turns one version history entry into read-only display values for the what's new window. Missing
 * release notes become an empty summary and empty lists, so the Has* flags turn false and bindings
 * never receive null.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Data.Models;

namespace RALBENOR.ViewModels;

/// <summary>
/// Presents one shipped release in the what's new window.
/// </summary>
public sealed class WhatsNewWindowViewModel
{
    /// <summary>
    /// A single shared empty list, used whenever the notes or one of their categories is null.
    /// </summary>
    private static readonly IReadOnlyList<NoteEntry> EmptyNotes = Array.Empty<NoteEntry>();

    public WhatsNewWindowViewModel(VersionHistoryEntry entry)
    {
        Version = entry.Version;
        ReleaseDate = entry.ReleaseDate;
        // Both a null ReleaseNotes and a null category fall back; for example, notes with Features
        // null give an empty Features and HasFeatures false.
        var notes = entry.ReleaseNotes;
        Summary = notes?.Summary ?? string.Empty;
        Features = notes?.Features ?? EmptyNotes;
        Improvements = notes?.Improvements ?? EmptyNotes;
        Fixes = notes?.Fixes ?? EmptyNotes;
    }

    public ILocalizationViewModel? Localization { get; set; }

    public string Version { get; }

    public string ReleaseDate { get; }

    public string Summary { get; }

    public IReadOnlyList<NoteEntry> Features { get; }

    public IReadOnlyList<NoteEntry> Improvements { get; }

    public IReadOnlyList<NoteEntry> Fixes { get; }

    public bool HasFeatures => Features.Count > 0;

    public bool HasImprovements => Improvements.Count > 0;

    public bool HasFixes => Fixes.Count > 0;
}
