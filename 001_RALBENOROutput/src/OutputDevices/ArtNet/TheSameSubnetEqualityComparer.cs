/*
 * Equality comparer for output configs that defers to the device checker's same-subnet test, so
 * hash-based collections can group configs by subnet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices.ArtNet
{
    internal class TheSameSubnetEqualityComparer : IEqualityComparer<OutputConfig>
    {
        private IOutputDeviceChecker OutputDeviceChecker { get; }

        public TheSameSubnetEqualityComparer(IOutputDeviceChecker outputDeviceChecker)
        {
            OutputDeviceChecker = outputDeviceChecker ?? throw new ArgumentNullException(nameof(outputDeviceChecker));
        }

        public bool Equals(OutputConfig x, OutputConfig y)
        {
            // Unlike the same-device comparer, nulls are passed to the checker without a check.
            return OutputDeviceChecker.IsFromTheSameSubnet(x, y);
        }

        public int GetHashCode([DisallowNull] OutputConfig obj)
        {
            // A constant hash, so every comparison is settled by Equals.
            return 0;
        }
    }
}
