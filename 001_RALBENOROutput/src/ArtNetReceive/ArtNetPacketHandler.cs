namespace RALBENOR.Output.ArtNetReceive;

/// <summary>
/// Callback invoked from the receive thread for every matching packet.
/// Must be fast and non-blocking; the packet memory is only valid for the
/// duration of the call.
/// </summary>
public delegate void ArtNetPacketHandler( in ArtNetPacketRef packet );
