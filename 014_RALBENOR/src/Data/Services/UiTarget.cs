/*
 * Record of optional lookup fields, each defaulting to null when omitted.
 */
namespace RALBENOR.Data.Services;

using System;

public sealed record UiTarget(
    string? AutomationId = null,
    string? Name = null,
    string? Within = null,
    int? Index = null,
    string? WithinName = null);
