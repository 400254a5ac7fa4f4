using System;
using CommunityToolkit.Diagnostics;
using RALBENOR.Output.Network;

namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
/// Implementation of a periodic job to send DMX data to network destinations.
/// </summary>
public sealed class SendOutputPeriodicJob : PeriodicJob
{
    private readonly ISendOutputJob _job;

    public SendOutputPeriodicJob(ISendOutputJob job)
        : base(job)
    {
        Guard.IsNotNull(job);
        _job = job;
    }

    public override TimeSpan Interval
    {
        get => base.Interval;
        set
        {
            base.Interval = value;
            // Keeps the network job's own millisecond interval in step; the conversion rounds the
            // TotalMilliseconds value, so 16.7 ms becomes 17.
            _job.IntervalMilliseconds = Convert.ToInt32(value.TotalMilliseconds);
        }
    }
}
