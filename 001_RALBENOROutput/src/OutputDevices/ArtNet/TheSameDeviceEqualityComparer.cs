/*
 * Treats two output configs as equal when the device checker says their Art-Net settings can reach
 * the same device, so a hash set or Distinct that uses this comparer keeps one config per
 * reachable device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices.ArtNet
{
    internal class TheSameDeviceEqualityComparer : IEqualityComparer<OutputConfig>
    {
        public TheSameDeviceEqualityComparer(IOutputDeviceChecker outputDeviceChecker)
        {
            OutputDeviceChecker = outputDeviceChecker ?? throw new ArgumentNullException(nameof(outputDeviceChecker));
        }

        public IOutputDeviceChecker OutputDeviceChecker { get; }

        public bool Equals(OutputConfig x, OutputConfig y)
        {

            // A null on either side throws instead of returning false.
            if (x is null)
            {
                throw new ArgumentNullException(nameof(x));
            }

            if (y is null)
            {
                throw new ArgumentNullException(nameof(y));
            }

            return OutputDeviceChecker.CanArtNetConfigsReachTheSameDevice(x, y);

        }

        public int GetHashCode([DisallowNull] OutputConfig obj)
        {
            // A constant hash puts every config in one bucket, so hash-based collections settle
            // equality only through Equals, at a linear cost per lookup.
            return 0;
        }
    }
}
