/*
 * Represents one universe binding row whose remove command calls back into the parent devices page
 * with the row's binding description, so the page rather than the row performs the removal.
 */
using CommunityToolkit.Diagnostics;

using RALBENOR.Data;
using RALBENOR.DependencyInjection;
using RALBENOR.ViewModels;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Models.Devices;

/// <summary>
/// One row that maps an RALBENOR universe to an output universe. Removing the row is handed to the
/// parent page.
/// </summary>
public sealed class DeviceUniverseBindingItemViewModel : RalbenorBaseViewModel, IDeviceUniverseBindingItemViewModel
{
    private IDevicesPageViewModel _parentViewModel;

    public DeviceUniverseBindingItemViewModel(
        ViewModelServices services,
        ushort ralbenorUniverse,
        ushort outputUniverse,
        UniverseBindingDescription universeBindingDescription,
        IDevicesPageViewModel parentViewModel
    ) : base(services)
    {
        // Both are required because the remove handler passes the description to the parent; the
        // two universe numbers are plain values and are not checked.
        Guard.IsNotNull(universeBindingDescription);
        Guard.IsNotNull(parentViewModel);

        RalbenorUniverse = ralbenorUniverse;
        OutputUniverse = outputUniverse;
        UniverseBindingDescription = universeBindingDescription;
        _parentViewModel = parentViewModel;

        RemoveCommand = BuildReactiveCommand(RemoveHandler);
    }

    public System.Windows.Input.ICommand RemoveCommand { get; }

    private void RemoveHandler()
    {
        _parentViewModel.RemoveBindingFromTheSelectedDevice(UniverseBindingDescription);
    }

    /// <summary>
    /// Property for data binding.
    /// </summary>
    public bool Selected { get; set; } = false;

    /// <summary>
    /// Stored as given alongside the description; nothing here checks that they agree with it.
    /// </summary>
    public ushort RalbenorUniverse { get; }

    public ushort OutputUniverse { get; }

    public UniverseBindingDescription UniverseBindingDescription { get; }
}
