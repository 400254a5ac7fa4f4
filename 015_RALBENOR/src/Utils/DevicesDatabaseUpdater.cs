using System;
using RALBENOR.Utils.Interfaces;

namespace RALBENOR.Utils;

/// <summary>
/// Takes the entitlement check as a delegate, so it is made each time the updater asks rather
/// than once when the updater is built.
/// </summary>
public sealed class DevicesDatabaseUpdater : IDevicesDatabaseUpdater
{
    private readonly Func<bool> isEntitled;

    public DevicesDatabaseUpdater(Func<bool> isEntitled)
    {
        this.isEntitled = isEntitled ?? throw new ArgumentNullException(nameof(isEntitled));
    }

    public bool IsDownloadAllowed => isEntitled();
}
