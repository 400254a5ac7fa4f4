using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// What a unit's show looks like on the wire - write, read and erase
/// </summary>
public interface IDinPixieShowClient
{
    /// <summary>Writes the image to the unit</summary>
    Task<DinPixieShowResult> UploadAsync(DinPixieShowImage image, IProgress<DinPixieShowProgress>? progress, CancellationToken cancellationToken);

    /// <summary>
    /// Reads the show from the unit. The progress is how many bytes have come back.
    /// </summary>
    Task<DinPixieShowReadResult> ReadAsync(IProgress<DinPixieShowProgress>? progress, CancellationToken cancellationToken);

    /// <summary>
    /// Reads the given range of the show from the unit.
    /// </summary>
    Task<DinPixieShowReadResult> ReadAsync(uint offset, uint length, IProgress<DinPixieShowProgress>? progress, CancellationToken cancellationToken);

    /// <summary>Erases the show on the unit</summary>
    Task<DinPixieShowResult> EraseAsync(IProgress<DinPixieShowProgress>? progress, CancellationToken cancellationToken);
}
