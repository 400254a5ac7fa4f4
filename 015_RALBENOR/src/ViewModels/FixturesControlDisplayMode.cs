/*
 * Names the five views the fixtures control can switch between.
 */
namespace RALBENOR.ViewModels;

public enum FixturesControlDisplayMode
{
    Manufactures,
    Lights,
    Modes,
    Devices,
    DeviceUniverse
}
