/*
 * Builds the DMX remote control tab once from the given settings, automation service, DMX input
 * service, network-interface list provider and localization, and exposes it as Dmx for the
 * preferences page to bind.
 */
using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.Output.DmxInput;
using ReactiveUI;

namespace RALBENOR.ViewModels.Dialogs.Preferences;

/// <summary>
/// Remote Control preferences page, holding the DMX remote control tab.
/// </summary>
public sealed class RemoteControlSettingsPageViewModel : ReactiveObject
{
    private readonly DmxRemoteControlTabViewModel _dmx;

    public DmxRemoteControlTabViewModel Dmx => _dmx;

    public RemoteControlSettingsPageViewModel(
        IAppSettings settings,
        IGlobalAutomationService automation,
        IDmxInputService dmx,
        Func<IReadOnlyList<NicOption>> nicProvider,
        ILocalizationViewModel localization)
    {
        _dmx = new DmxRemoteControlTabViewModel(settings, automation, dmx, nicProvider, localization);
    }
}
