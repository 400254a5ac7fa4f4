/*
 * Selects which discovery command, mute or un-mute, a response handler expects.
 */
namespace DORMEREL.Devices.MessageHandlers.Rdm;

public enum DiscoveryMuteUnMuteType
{
    Mute,
    UnMute,
}
