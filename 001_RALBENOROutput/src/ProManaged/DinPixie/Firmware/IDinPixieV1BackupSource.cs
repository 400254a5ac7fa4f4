using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>What a v1 unit gives up for a backup</summary>
public interface IDinPixieV1BackupSource
{
  /// <summary>Reads the unit's saved settings as one raw stream.</summary>
  Task<byte[]> ReadConfigRawAsync(CancellationToken ct);

  /// <summary>Reads the unit's stored show as one raw stream.</summary>
  Task<byte[]> ReadShowRawAsync(CancellationToken ct);
}
