using System;

namespace RALBENOR.Services;

/// <summary>
/// A shared clock for per-frame UI updates. One event source no matter how many widgets are
/// listening, and the subscription goes away with the widget, so unloading one costs nothing.
/// </summary>
public interface IUiTickService
{
   /// <summary>Runs <paramref name="callback"/> once per clock tick, until the subscription is disposed.</summary>
   IDisposable OnFrame(Action callback);
}
