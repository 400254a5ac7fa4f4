/*
 * Reads and writes a device's parameters through two struct types, one for what is read and one
 * for what is written. SetParametersAsync hands back the read-side type, and
 * GetFirmwareDescription works out firmware details from a read result.
 */
using DORMEREL.Devices.Data;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie;

/// <summary>
///   Provides access for paramsGet from cache.
/// </summary>
public interface IDeviceParametersProvider<TParamsGet, TParamsSet>
  where TParamsGet : struct
  where TParamsSet : struct
{
  public TParamsSet DefaultParameters { get; }
  /// <summary>
  /// Nullable, so no read result can be told apart from a default struct.
  /// </summary>
  public TParamsGet? CurrentParameters { get; }

  public Task<TParamsGet> GetParametersAsync(CancellationToken cancellationToken);
  FirmwareDescription GetFirmwareDescription(TParamsGet paramsGet);
  Task<TParamsGet> SetParametersAsync(TParamsSet parameters, CancellationToken cancellationToken);
}
