using System;
using System.Collections.Generic;

namespace DORMEREL.Devices.MessageFilters;

/// <summary>
/// Filters compare by equality, so two filters with the same settings can be treated as the same
/// filter.
/// </summary>
public interface IMessageFilter : IEqualityComparer<IMessageFilter>, IEquatable<IMessageFilter>
{
    /// <summary>
    ///     Finds messages in the given byte array.
    /// </summary>
    /// <param name="data">The data in which to find messages.</param>
    /// <returns>
    ///     Item1 = MessageBodyOffset, Item2 = MessageBodyLength. If the message type is unknown to the filter, Item1 will
    ///     be given the value of -1.
    /// </returns>
    (int start, int end) FindMessage(byte[] data);
}
