/*
 * Receives exceptions from a reactive error stream and logs each one's type, message and full
 * text. It then rethrows the exception on the main thread scheduler, so it surfaces outside the
 * observable chain instead of staying inside it. When a debugger is attached, each callback first
 * breaks into it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RALBENOR.Utils;
using ReactiveUI;
using Scheduler = System.Reactive.Concurrency.Scheduler;

namespace RALBENOR
{
    public class ObservableExceptionHandler : IObserver<Exception>
    {
        public void OnNext(Exception value)
        {
            if (Debugger.IsAttached) Debugger.Break();
            Logger.Log.LogInfo("RalbenorRxHandler", new Dictionary<string, string>()
            {
                { "Type", value.GetType().ToString() },
                { "Message", value.Message },
                { "Exception", value.ToString() }
            });

            // Throwing inside the scheduled action raises the exception on the main thread rather
            // than on the thread that reported it.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => throw value);
        }

        public void OnError(Exception error)
        {
            if (Debugger.IsAttached) Debugger.Break();
            Logger.Log.LogInfo("RalbenorRxHandler Error", new Dictionary<string, string>()
            {
                { "Type", error.GetType().ToString() },
                { "Message", error.Message },
                { "Exception", error.ToString() }
            });

            // Stream errors get the same handling under a different log name.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => throw error);
        }

        public void OnCompleted()
        {
            if (Debugger.IsAttached) Debugger.Break();
            Logger.Log.LogInfo("RalbenorRxHandler OnCompleted");
            
            // Completion is logged and then also turned into an exception raised on the main
            // thread.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => throw new NotImplementedException());
        }
    }
}
