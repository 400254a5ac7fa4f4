/*
 * Toggles LED highlight mode and emits each change on an observable.
 */
using System;

namespace RALBENOR.Data.Services;

public interface ILedHighlightService
{
    bool IsHighlightModeEnabled { get; set; }
    IObservable<bool> WhenHighlightModeChanged { get; }
}
