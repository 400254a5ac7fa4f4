/*
 * Finds a message in a byte buffer by asking a supplied body filter for its start and end indexes.
 * Only when that returns the invalid-index pair does it ask a label filter, built by the device
 * fabric for the RDM label, instead. A miss from both filters still yields the invalid pair.
 */
using System.Diagnostics.CodeAnalysis;

using CommunityToolkit.Diagnostics;

namespace DORMEREL.Devices.MessageFilters.Rdm
{
    public sealed class DmxUsbProRdmFilter : IMessageFilter, IEqualityComparer<IMessageFilter>, IEquatable<IMessageFilter>
    {
        private readonly IMessageFilter _messageBodyFilter;
        private readonly IMessageFilter _labelBodyFilter;

        public DmxUsbProRdmFilter (IDeviceFabric deviceFabric, IMessageFilter messageBodyFilter)
        {
            Guard.IsNotNull (deviceFabric);
            Guard.IsNotNull (messageBodyFilter);

            // The label filter is created once here and reused by every FindMessage call.
            var labelBodyFilter = deviceFabric.CreateDmxUsbProLabelFilter ((byte)DeviceLabels.Rdm);

            _messageBodyFilter = messageBodyFilter;
            _labelBodyFilter = labelBodyFilter;
        }

        public (int, int) FindMessage (byte[] data)
        {
            var (id, iend) = _messageBodyFilter.FindMessage (data);

            if ((id, iend) == DeviceConstants.InvalidIndexes)
            {
                (id, iend) = _labelBodyFilter.FindMessage (data);
            }

            return (id, iend);
        }

        /// <summary>
        /// Two filters are equal when both are this type and their body filters are equal; the
        /// label filters are not compared.
        /// </summary>
        public bool Equals (IMessageFilter x, IMessageFilter y) => x is DmxUsbProRdmFilter xx && y is DmxUsbProRdmFilter yx && xx._messageBodyFilter.Equals (yx._messageBodyFilter);

        public int GetHashCode ([DisallowNull] IMessageFilter obj) => _messageBodyFilter.GetHashCode () ^ _labelBodyFilter.GetHashCode ();

        public bool Equals (IMessageFilter? other) => Equals (this, other);
    }
}
