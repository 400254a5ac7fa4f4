/*
 * Ties the generic DIN Pixie to the v2 parameter structs, and adds sending a universe by output
 * index and reading the raw parameter bytes.
 */
using DORMEREL.Devices.Data;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie;

public interface IPixieDriver
  : IGenericDinPixie<DinPixie2GetParameters, DinPixie2SetParameters>
{
  ValueTask SendPatchedUniverseAsync(ushort outputUniverseIndex, byte[] dmx, CancellationToken cancellationToken);
  Task<byte[]> GetParametersRawAsync(CancellationToken cancellationToken);
}
