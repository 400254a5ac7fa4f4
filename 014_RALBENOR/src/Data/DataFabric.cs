/*
 * Exposes one process-wide DataFabric through a lazily created singleton and hands out module
 * services. The logger and selector are shared single instances, while classifiers, converters and
 * strip placeholders are new objects on every call.
 */
using RALBENOR.Data.Devices;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Utils;

namespace RALBENOR.Data;

/// <summary>
/// Data Fabric (DF) is a concept of uniting functionality of all modules under one roof.
/// </summary>
public sealed class DataFabric : IDataFabric
{
    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe one-time creation, and _selector is static, so every
    /// caller of GetDataSelector shares one DataSelector.
    /// </summary>
    private static readonly Lazy<IDataFabric> _instance = new(() => new DataFabric());
    private static readonly Lazy<IDataSelector> _selector = new(() => new DataSelector());

    public static IDataFabric Instance => _instance.Value;

    public IDataSelector GetDataSelector() => _selector.Value;

    public IRalbenorLogger GetSerilogLogger() => SerilogLogger.Instance;

    public IAddStripPlaceholder CreateAddStripPlaceholder(uint startDmxAddress, uint maxDmxChannelLength,
        System.Windows.Input.ICommand? selectCommand) =>
        new AddStripPlaceholder(startDmxAddress, maxDmxChannelLength, selectCommand);

    public IDeviceClassificator GetDeviceClassificator() => new DeviceClassificator();

    public IRalbenorDataConverter GetRalbenorDataConverter() => new RalbenorDataConverter();
}
