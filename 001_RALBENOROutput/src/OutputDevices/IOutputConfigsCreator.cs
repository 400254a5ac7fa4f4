/*
 * Declares asynchronous, cancellable creation of output configurations, either several from a
 * whole output device or one from a single endpoint description, both using an output hub and a
 * device locker.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DORMEREL.Devices;
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices
{
    public interface IOutputConfigsCreator
    {
        Task<IEnumerable<OutputConfig>> CreateConfigsAsync(IOutputDevice device, IOutputHub outputHub,
            IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken);

        /// <summary>
        /// Unlike the plural method, this one also takes a timing provider.
        /// </summary>
        Task<OutputConfig> CreateConfigAsync(IDeviceEndpointDescription endpoint, IOutputHub outputHub, ITimingProvider timingProvider, IOutputDeviceLocker deviceLocker,
            CancellationToken cancellationToken);
    }
}
