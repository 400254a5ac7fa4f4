using System.Collections.Generic;
using RALBENOR.Data.Models;

namespace RALBENOR.ViewModels.Firmware;

/// <summary>
/// One checklist line shown in the install dialog, with its status and an
/// optional <see cref="Detail"/> line.
/// </summary>
public sealed record FirmwareStep(
    string Label,
    FirmwareStepStatus Status,
    string? Detail = null);

/// <summary>
/// A non-checklist line of guidance shown beneath the firmware checklist.
/// <see cref="IsWarning"/> marks it as a warning.
/// </summary>
public sealed record FirmwareNote(string Text, bool IsWarning = false);

/// <summary>
/// A text button displayed in the install dialog.
/// </summary>
public sealed record FirmwareAction(
    string Text,
    System.Windows.Input.ICommand Command,
    string AutomationId);

/// <summary>
/// One card in the Firmware view's tools modal, described by resource keys.
/// </summary>
public sealed record FirmwareTool(
    string Icon,
    string TitleKey,
    string HintKey,
    string ButtonKey,
    System.Windows.Input.ICommand Command,
    string AutomationId);

/// <summary>
/// Display-ready tool card — the projection of <see cref="FirmwareTool"/> with
/// its resource keys resolved to text.
/// </summary>
public sealed record FirmwareToolCard(
    string Icon,
    string Title,
    string Hint,
    string Button,
    System.Windows.Input.ICommand Command,
    string AutomationId);

/// <summary>
/// One version's worth of release notes: a heading and its entries.
/// </summary>
public sealed record FirmwareReleaseSection(
    string Heading,
    IReadOnlyList<NoteEntry> Entries);
