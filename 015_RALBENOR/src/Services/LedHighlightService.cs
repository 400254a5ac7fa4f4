/*
 * Holds an on/off highlight flag and publishes each real change through a behavior subject, so new
 * subscribers get the current value at once. Setting the same value publishes nothing.
 */
using System;
using System.Reactive.Subjects;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels;

namespace RALBENOR.Services;

public sealed class LedHighlightService : ILedHighlightService, IDisposable
{
    private readonly BehaviorSubject<bool> toggle = new(false);

    private bool isEnabled;

    public bool IsHighlightModeEnabled
    {
        get => isEnabled;

        set
        {
            if (isEnabled == value)
                return;

            isEnabled = value;

            toggle.OnNext(value);
        }
    }

    public IObservable<bool> WhenHighlightModeChanged => toggle;

    public void Dispose() => toggle.Dispose();
}
