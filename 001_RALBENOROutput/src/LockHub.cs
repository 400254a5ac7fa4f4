using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Output.OutputDevices;
using DORMEREL.Devices;

namespace RALBENOR.Output;

/// <summary>
///     Lock hub implementation
/// </summary>
public sealed class LockHub : ILockHub
{
    private readonly IDeviceContainer _deviceContainer;


    /// <summary>
    ///     Constructor of the lock hub
    /// </summary>
    /// <param name="deviceContainer">Device container to use</param>
    public LockHub(IDeviceContainer deviceContainer)
    {
        Guard.IsNotNull(deviceContainer, nameof(deviceContainer));
        _deviceContainer = deviceContainer;
    }


    private IDeviceContainer m_deviceContainer
    {
        get => _deviceContainer;
    }

    /// <summary>
    ///     Method to check if device could be worked with
    /// </summary>
    /// <param name="endpoint">device endpoint description</param>
    /// <param name="lockToken">possible lock token to use</param>
    /// <returns>true if lock could be used</returns>
    public bool CanWorkWithDevice(IDeviceEndpointDescription endpoint, IOutputDeviceLocker? lockToken)
    {
        Guard.IsNotNull(endpoint, nameof(endpoint));
        // Only a non-null token for the same endpoint counts, compared case-insensitively so
        // "COM3" matches "com3". With no token the answer is false even when nobody holds the
        // lock.
        if (lockToken is not null &&
            string.Equals(lockToken.Endpoint, endpoint.Endpoint, StringComparison.OrdinalIgnoreCase))
        {
            // The token must still report itself locked, so one already released gives false.
            return lockToken.CheckLocked();
        }

        return false;
    }

    /// <summary>
    ///     Method to lock the device
    /// </summary>
    /// <param name="endpoint">endpoint to use</param>
    /// <returns>Device locking token</returns>
    public async ValueTask<IOutputDeviceLocker> LockAsync(IDeviceEndpointDescription endpoint,
        CancellationToken cancellationToken = default)
    {
        Guard.IsNotNull(endpoint, nameof(endpoint));
        // The container's locker object is itself the returned token, so later unlocking goes
        // through it.
        var locker = m_deviceContainer.GetOutputDeviceLocker(endpoint.Endpoint);
        // Waits until the locker grants the lock. The cancellation token is handed to the locker.
        await locker.LockAsync(cancellationToken).ConfigureAwait(false);
        return locker;
    }

    /// <summary>
    ///     Method to try locking the device without waiting
    /// </summary>
    /// <param name="endpoint">device endpoint description</param>
    /// <returns>If not null - then token to use to unlock the device, if null - could not lock</returns>
    /// <exception cref="ArgumentNullException">Endpoint parameter is null</exception>
    public IOutputDeviceLocker? TryLock(IDeviceEndpointDescription endpoint)
    {
        Guard.IsNotNull(endpoint, nameof(endpoint));
        var locker = m_deviceContainer.GetOutputDeviceLocker(endpoint.Endpoint);
        // Returns null at once if the lock cannot be taken now.
        if (!locker.TryLock())
        {
            return null;
        }

        return locker;
    }

    /// <summary>
    ///     Method to unlock the device
    /// </summary>
    /// <param name="endpoint">device endpoint description</param>
    /// <param name="lockToken">lock token</param>
    /// <exception cref="ArgumentNullException">endpoint is null</exception>
    public void Unlock(IDeviceEndpointDescription endpoint, IOutputDeviceLocker? lockToken)
    {
        Guard.IsNotNull(endpoint, nameof(endpoint));
        // The endpoint is only null-checked. The token alone decides what is released, and a null
        // token does nothing.
        if (lockToken is not null)
        {
            lockToken.Unlock();
        }
    }
}
