/*
 * Describes a universe as an id, a channel byte array, its source text and its receive time.
 */
using System;

namespace RALBENOR.Output.Network
{
    public interface IUniverse
    {
        ushort Id { get; set; }

        byte[] Channels { get; }

        string Source { get; set; }

        DateTimeOffset ReceivedAtUtc { get; set; }
    }
}
