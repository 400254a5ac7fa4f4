using System.Collections.Generic;

namespace RALBENOR.Output.Footswitch;

/// <summary>
/// Określa klasę obsługującą footswitch Dmxis.
/// </summary>
public interface IDmxisFootswitch : IFootswitch
{
    /// <summary>
    /// Przetwarza dane otrzymane przez footswitch oraz wykonuje akcję o ile stan footswitcha uległ zmianie.
    /// </summary>
    /// <param name="data">Odebrane dane.</param>
    void ProcessDmxisFootswitchData( IEnumerable<byte> data );
}
