using System;
using RALBENOR.Data.Services;

namespace RALBENOR.Services;

/// <summary>
/// Holds the callback used to signal that tracked state has become dirty.
/// </summary>
public sealed class DirtyTrackingService : IDirtyTrackingService
{
    /// <summary>
    /// Null until a callback is assigned; callers invoking it must allow for that.
    /// </summary>
    private Action _callback;

    public Action Callback
    {
        get => _callback;
        set => _callback = value;
    }
}
