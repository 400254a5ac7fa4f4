/*
 * Wraps another message filter and logs each search. FindMessage passes the data to the wrapped
 * filter, writes the found start index, the length and the whole input buffer as hex to the
 * device-interop log, then returns the wrapped result unchanged. Equality and hashing are also
 * forwarded to the wrapped filter, so the wrapper compares the way the filter it holds does.
 */
using System;
using System.Collections.Generic;
using DORMEREL.Devices.MessageFilters;
using RALBENOR.Data.Logger;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Output.OutputDevices.MessageFilters
{
    internal sealed class MessageFilterWithLogging : IMessageFilter, IEqualityComparer<IMessageFilter>, IEquatable<IMessageFilter>
    {
        private readonly IMessageFilter messageFilter;
        private readonly IRalbenorLogger ralbenorLogger;

        public MessageFilterWithLogging(IMessageFilter messageFilter, IRalbenorLogger ralbenorLogger)
        {
            Guard.IsNotNull(messageFilter, "messageFilter");
            Guard.IsNotNull(ralbenorLogger, "ralbenorLogger");

            this.messageFilter = messageFilter;
            this.ralbenorLogger = ralbenorLogger;
        }

        public IMessageFilter MessageFilter => messageFilter;

        public IRalbenorLogger RalbenorLogger => ralbenorLogger;

        /// <summary>
        /// Two nulls do not count as equal here: if either argument is null the result is false,
        /// otherwise x.Equals(y) decides.
        /// </summary>
        public bool Equals(IMessageFilter? x, IMessageFilter? y)
        {
            var isEqual = false;
            if (x is not null && y is not null)
            {
                isEqual = x.Equals(y);
            }

            return isEqual;
        }

        /// <summary>
        /// Returns whether the wrapped filter equals the given one; a null yields false.
        /// </summary>
        public bool Equals(IMessageFilter? other)
        {
            var isEqual = 0;
            if (other is not null)
            {
                isEqual = MessageFilter.Equals(other) ? 1 : 0;
            }

            return isEqual != 0;
        }

        public (int start, int len) FindMessage(byte[] data)
        {
            var messageData = MessageFilter.FindMessage(data);
            var startIndex = messageData.start;
            var length = messageData.len;

            // BitConverter.ToString renders the full input buffer, not only the found range; for
            // example, {0x7E, 0x01} becomes "7E-01".
            var hexDataPacket = BitConverter.ToString(data);
            RalbenorLogger.LogDeviceInterop($"Found filtered message: {Environment.NewLine}StartIndex: {startIndex}{Environment.NewLine}Length: {length}{Environment.NewLine}Packet: {hexDataPacket}");

            return (startIndex, length);
        }

        /// <summary>
        /// Passes obj to the wrapped filter's GetHashCode overload rather than hashing the wrapper
        /// itself.
        /// </summary>
        public int GetHashCode([System.Diagnostics.CodeAnalysis.DisallowNull] IMessageFilter obj)
        {
            return MessageFilter.GetHashCode(obj);
        }
    }
}
