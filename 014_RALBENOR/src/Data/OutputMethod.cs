namespace RALBENOR.Data;

/// <summary>
/// How DMX leaves the program for one output: Art-Net broadcast or unicast, DMX over USB/serial,
/// or sACN (E1.31). The spellings of earlier versions are aliases of these.
/// Each alias follows its canonical (numbered) member, and the members stand in the order that
/// makes ToString, Enum.GetName and XML give the canonical name of each value.
/// </summary>
public enum OutputMethod
{
    NONE = 0,
    ARTNET_BROADCAST = 1,
    ARTNET_UNICAST = 2,
    ArtNetDmx = 3,
    Ethernet = ARTNET_UNICAST,
    Udp = ARTNET_UNICAST,
    ArtNetUnicast = ARTNET_UNICAST,
    ArtNetBroadCast = ARTNET_BROADCAST,
    Broadcast = ARTNET_BROADCAST,
    ArtNetBroadcast = ARTNET_BROADCAST,
    DMX = 4,
    Unknown = NONE,
    Usb = DMX,
    ProManaged = DMX,
    E131 = 5,
    SACN = E131,
    Serial = DMX,
    ArtNet = ARTNET_UNICAST,
    Serf = DMX,
    DORMEREL = 6,
    Dmx = DMX,
    Send = DMX,
    UNIVERSE_1 = DMX,
    Unicast = ARTNET_UNICAST,
}
