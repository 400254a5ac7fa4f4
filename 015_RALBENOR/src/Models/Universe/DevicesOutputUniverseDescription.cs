/*
 * Carries an output universe number with the devices page view model.
 */
namespace RALBENOR.Models.Universe
{
    // ViewModels
    using RALBENOR.ViewModels;

    public sealed record DevicesOutputUniverseDescription(ushort UniverseNumber, IDevicesPageViewModel DevicesPageViewModel);
}
