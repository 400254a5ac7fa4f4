/*
 * Turns a firmware image into device form and reports its page count and page size.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.FirmwareConverters;

public interface IFirmwareConverter
{
    Task<byte[]> PrepareFirmwareForDeviceAsync(byte[] firmware, CancellationToken cancellationToken);
    int CountOfFirmwarePages { get; }
    int PageSize { get; }
}
