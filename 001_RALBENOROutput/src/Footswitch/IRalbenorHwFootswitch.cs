using RALBENOR.Output.OutputDevices.Usb.Ralbenor;

namespace RALBENOR.Output.Footswitch;

/// <summary>
/// Określa klasę obsługującą footswitch RALBENOR HW.
/// </summary>
public interface IRalbenorHwFootswitch : IFootswitch
{
    /// <summary>
    /// Przetwarza dane otrzymane przez footswitch oraz wykonuje akcję o ile stan footswitcha uległ zmianie.
    /// </summary>
    /// <param name="data">Odebrane dane.</param>
    void ProcessFootswitchData( RalbenorHwFootswitchParameters data );
}
