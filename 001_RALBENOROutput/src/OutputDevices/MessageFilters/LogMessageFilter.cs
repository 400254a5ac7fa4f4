/*
 * Wraps another message filter and logs every FindMessage call. The inner filter locates the
 * message first, and then its result and the whole input, written as hex, go to the device-interop
 * log. Equality and hashing are forwarded to the wrapped filter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using DORMEREL.Devices.MessageFilters;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Output.OutputDevices.MessageFilters
{
    internal sealed class LogMessageFilter : IMessageFilter
    {
        public LogMessageFilter(IMessageFilter messageFilter, IRalbenorLogger logger)
        {
            Guard.IsNotNull(messageFilter);
            Guard.IsNotNull(logger);

            MessageFilter = messageFilter;
            Logger = logger;
        }

        public IMessageFilter MessageFilter { get; }

        public IRalbenorLogger Logger { get; }

        /// <summary>
        /// Returns false when either side is null, even when both are.
        /// </summary>
        public bool Equals(IMessageFilter x, IMessageFilter y)
        {
            bool result = false;

            if (x is not null && y is not null)
            {
                result = x.Equals(y);
            }

            return result;
        }

        public bool Equals(IMessageFilter other)
        {
            bool result = false;

            if(other is not null)
            {
                // The wrapped filter decides, so the result matches whatever the inner filter
                // would answer for other.
                result = MessageFilter.Equals(other);
            }

            return result;
        }

        public (int start, int end) FindMessage(byte[] data)
        {
            var (start, end) = MessageFilter.FindMessage(data);
            // BitConverter.ToString writes bytes as dash-separated hex pairs, so {0x7E, 0x01}
            // becomes "7E-01".
            var serializedData = BitConverter.ToString(data);
            var msg = $"{nameof(LogMessageFilter)}. {nameof(FindMessage)} Start: {start} End: {end}. Data: {serializedData}";
            Logger.LogDeviceInterop(msg);
            return (start, end);
        }

        public int GetHashCode([DisallowNull] IMessageFilter obj)
        {
            // The wrapped filter must also implement IEqualityComparer<IMessageFilter>, or this
            // cast throws InvalidCastException.
            return ((IEqualityComparer<IMessageFilter>)MessageFilter).GetHashCode(obj);

        }
    }
}
