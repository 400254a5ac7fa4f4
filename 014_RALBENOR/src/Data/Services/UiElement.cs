/*
 * Record of a UI element's id, name, kind, enabled state, actions, value and range, plus a
 * message-only exception type.
 */
namespace RALBENOR.Data.Services;

using System;
using System.Collections.Generic;

public sealed record UiElement(
    string AutomationId,
    string Name,
    string Kind,
    bool IsEnabled,
    IReadOnlyList<string> Actions,
    string? Value,
    string? Toggle,
    bool? IsSelected,
    double? Minimum,
    double? Maximum,
    string? ToolTip = null);

public sealed class UiAutomationException(string message) : Exception(message);
