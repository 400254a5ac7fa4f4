using RALBENOR.Midi;

namespace RALBENOR.Output.Midi;

/// <summary>
/// Określa klasę obsługującą Midi.
/// </summary>
public interface IRalbenorHwDeviceMidi : IMidiDevice
{
    /// <summary>
    /// Przetwarza dane otrzymane przez Midi oraz wykonuje akcję o ile stan Midi uległ zmianie.
    /// </summary>
    /// <param name="message">Odebrane dane.</param>
    void Process( byte[] message );
}
