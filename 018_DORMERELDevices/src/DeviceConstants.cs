/*
 * Shared constants for the device code: sentinel indexes, address sizes and separators, the
 * Art-Net name and universe count, a two-second network timeout and an empty unique-branch
 * description.
 */
using System;

namespace DORMEREL.Devices
{
    public static class DeviceConstants
    {
        public const int InvalidIndex = -1;
        public const byte NullByte = 0;
        public const int MacAddressSize = 6;
        public const int IPv4Size = 4;
        public const char IPv4AddressSeparator = '.';
        public const char MacAddressSeparator = ':';
        public const string ArtNetDeviceName = "Art-Net";
        public const string NotSetIpV4Address = "0.0.0.0";
        public const short ArtNetUniverseCount = 32767;
        /// <summary>
        /// Message filters report "no message found" with this pair of -1 indexes, and
        /// ActionSourceMessageHandler compares the filter result against the whole tuple.
        /// </summary>
        public static readonly (int start, int end) InvalidIndexes =
            (start: InvalidIndex, end: InvalidIndex);

        public static readonly TimeSpan NetworkTimeout = TimeSpan.FromSeconds(2);

        public static readonly Data.Rdm.UniqueBranchDescription EmptyBranch = new();
    }
}
