namespace RALBENOR.Data;

/// <summary>
/// How DMX leaves the program for one output: Art-Net broadcast or unicast, DMX over USB/serial,
/// or sACN (E1.31). The spellings of earlier versions are aliases of these.
/// </summary>
public enum OutputMethod
{
    NONE,
    ARTNET_BROADCAST,
    ARTNET_UNICAST,
    ArtNetDmx,
    DMX,
    E131,
    DORMEREL,
    Unknown = NONE,
    ArtNetBroadcast = ARTNET_BROADCAST,
    ArtNetBroadCast = ARTNET_BROADCAST,
    Broadcast = ARTNET_BROADCAST,
    ArtNetUnicast = ARTNET_UNICAST,
    Unicast = ARTNET_UNICAST,
    ArtNet = ARTNET_UNICAST,
    Ethernet = ARTNET_UNICAST,
    Udp = ARTNET_UNICAST,
    Dmx = DMX,
    Usb = DMX,
    Serial = DMX,
    Send = DMX,
    ProManaged = DMX,
    UNIVERSE_1 = DMX,
    Serf = DMX,
    SACN = E131,
}
