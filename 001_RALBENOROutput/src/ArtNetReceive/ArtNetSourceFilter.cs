using System.Net;

namespace RALBENOR.Output.ArtNetReceive;

/// <summary>
/// Filter predicate deciding whether a packet from a given source address should be
/// delivered to the handler. Called from the receive thread for every packet, so
/// implementations should be cheap.
/// </summary>
public delegate bool ArtNetSourceFilter( IPAddress sourceAddress );
