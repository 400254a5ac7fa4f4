/*
 * Converter that ignores the firmware it is given: it reports zero pages of zero size and always
 * yields an empty byte array.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.FirmwareConverters
{
    internal sealed class EmptyFirmwareConverter : IFirmwareConverter
    {
        public int CountOfFirmwarePages => 0;
        public int PageSize => 0;

        public Task<byte[]> PrepareFirmwareForDeviceAsync(byte[] firmware, CancellationToken cancellationToken)
        {
            return Task.FromResult(new byte[0]);
        }
    }
}
