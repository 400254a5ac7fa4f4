/*
 * Picks the IRalbenorTimer implementation through a lazily created singleton: a stopwatch-based
 * RalbenorTimerThreadSleep on macOS, and a wrapper over HighResolutionTimer elsewhere. Each
 * candidate is started and stopped once as a probe. If construction or the probe throws, the
 * message is logged at info level and a RalbenorTimerThreadSleep is returned instead, so callers
 * get a timer whenever the fallback itself can be built.
 */
using HiResolutionTimer;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Logger;
using Serilog;
using RALBENOR.Data.Utils;
using System;
using System.Runtime.InteropServices;

namespace RALBENOR.Data.Timers;



public sealed class RalbenorTimerFabric : IRalbenorTimerFabric
{
    private static readonly Lazy<IRalbenorTimerFabric> s_instance = new(() => new RalbenorTimerFabric());

    private RalbenorTimerFabric()
    {
    }

    public static IRalbenorTimerFabric Instance => s_instance.Value;

    public IRalbenorTimer CreateTimer(IRalbenorLogger logger)
    {
        Guard.IsNotNull(logger);
        
        IRalbenorTimer? ralbenorTimer;
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                ralbenorTimer = new RalbenorTimerThreadSleep(new TimingProvider());
            }
            else
            {
                ralbenorTimer = new RalbenorTimerPeriodicWait(new HighResolutionTimer());
            }
            // The probe only checks that Start and Stop complete without throwing; it doesn't wait
            // for a tick.
            TestRalbenorTimer(ralbenorTimer);
        }
        catch (Exception ex)
        {
            logger.LogInfo("Can't create HighResolutionTimer. Message: " + ex.Message);
            ralbenorTimer = new RalbenorTimerThreadSleep(new TimingProvider());
        }
        
        return ralbenorTimer;
    }

    private static void TestRalbenorTimer(IRalbenorTimer ralbenorTimer)
    {
        ralbenorTimer.Start(TimeSpan.FromSeconds(1));
        ralbenorTimer.Stop();
    }
}
