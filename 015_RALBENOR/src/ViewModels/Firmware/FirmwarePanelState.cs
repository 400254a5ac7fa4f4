/*
 * Immutable records that describe the firmware panel and its release history. Any list argument
 * may be null, and the matching ...List property then returns an empty array, so code that reads
 * the lists needs no null checks. To change the panel, build a new record instead of mutating one.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using SkiaSharp;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.ViewModels.Firmware;

/// <summary>
/// Complete, immutable description of the firmware surface.
/// </summary>
public sealed record FirmwarePanelState(
    FirmwareRingState State,
    string? InstalledVersion = null,
    string? TargetVersion = null,
    string? Body = null,
    double Percent = 0,
    IReadOnlyList<FirmwareStep>? Steps = null,
    IReadOnlyList<FirmwareNote>? Notes = null,
    IReadOnlyList<FirmwareAction>? Actions = null,
    bool CanUpdate = true,
    bool CanImport = true,
    IReadOnlyList<FirmwareRelease>? Releases = null)
{
    /// <summary>
    /// Array.Empty returns a shared zero-length array, so a state built with only State set still
    /// gives four empty lists.
    /// </summary>
    public IReadOnlyList<FirmwareStep> StepList => Steps ?? Array.Empty<FirmwareStep>();

    public IReadOnlyList<FirmwareNote> NoteList => Notes ?? Array.Empty<FirmwareNote>();

    public IReadOnlyList<FirmwareAction> ActionList => Actions ?? Array.Empty<FirmwareAction>();

    public IReadOnlyList<FirmwareRelease> ReleaseList => Releases ?? Array.Empty<FirmwareRelease>();
}

/// <summary>One past-release entry inside the Firmware settings expander.</summary>
public sealed record FirmwareRelease(
    string Version,
    string Date,
    string? Tag,
    bool IsNew,
    IReadOnlyList<string> Highlights,
    IReadOnlyList<FirmwareReleaseSection> Sections,
    bool StartsExpanded)
{
    /// <summary>
    /// An empty-string Tag still counts as a tag; only null hides it.
    /// </summary>
    public bool HasTag => Tag is not null;

    public bool HasHighlights => Highlights.Count > 0;
}
