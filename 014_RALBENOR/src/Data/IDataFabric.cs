/*
 * Declares the data module's entry points: getters for shared services, and one factory call that
 * builds a placeholder from a start address, a maximum channel length and an optional command.
 */
using RALBENOR.Data.Devices;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Utils;

namespace RALBENOR.Data;

/// <summary>
/// The factory of the data module (<see cref="DataFabric"/>).
/// </summary>
public interface IDataFabric
{
    IDataSelector GetDataSelector();
    IRalbenorLogger GetSerilogLogger();
    IAddStripPlaceholder CreateAddStripPlaceholder(uint startDmxAddress, uint maxDmxChannelLength,
        System.Windows.Input.ICommand? selectCommand);
    IDeviceClassificator GetDeviceClassificator();
    IRalbenorDataConverter GetRalbenorDataConverter();
}
