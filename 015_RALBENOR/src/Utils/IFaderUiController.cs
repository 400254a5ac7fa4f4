/*
 * A disposable background worker that exposes one call to update the faders.
 */
using System;
using RALBENOR.Data.BackgroundWorker;

namespace RALBENOR.Utils;

public interface IFaderUiController : IBackgroundWorker, IDisposable
{
    void UpdateFaders();
}
