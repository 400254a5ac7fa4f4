/*
 * Defines an immutable notification record that carries text, a severity level, optional timing,
 * actions and observable streams.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Data.Services;

/// <summary>
/// Only Title and Message are required; every other member defaults to Information level,
/// left-aligned actions off, or null.
/// </summary>
public record AppNotification(
    string Title,
    string Message,
    NotificationLevel Level = NotificationLevel.Information,
    TimeSpan? Expiration = null,
    object[]? MessageArgs = null,
    IReadOnlyList<NotificationAction>? Actions = null,
    string? Svg = null,
    IObservable<AppNotification>? Updates = null,
    string? Icon = null,
    bool ActionsAlignLeft = false,
    IObservable<Unit>? Withdrawn = null);
