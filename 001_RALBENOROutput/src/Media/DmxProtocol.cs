using RALBENOR.Data;

namespace RALBENOR.Output.Media;

/// <summary>Sizes of the DMX512 wire format the outputs send.</summary>
public static class DmxProtocol
{
    /// <summary>Channel slots in one universe.</summary>
    public const int BytesPerUniverse = AppConstraints.UniverseSize;
}
