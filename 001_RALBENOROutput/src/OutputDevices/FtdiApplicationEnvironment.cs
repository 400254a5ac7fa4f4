namespace RALBENOR.Output.OutputDevices;

/// <summary>The device families whose output addresses carry a scheme prefix.</summary>
public enum DeviceNames
{
    FTDI,
}

/// <summary>
/// Names the address prefixes under which devices are kept in output configs, e.g. "ftdi://" in
/// front of an FTDI widget's serial number.
/// </summary>
public sealed class FtdiApplicationEnvironment
{
    public static FtdiApplicationEnvironment Instance { get; } = new();

    private FtdiApplicationEnvironment()
    {
    }

    public string GetName(DeviceNames deviceName) => deviceName switch
    {
        DeviceNames.FTDI => "ftdi://",
        _ => throw new ArgumentOutOfRangeException(nameof(deviceName), deviceName, null),
    };
}
