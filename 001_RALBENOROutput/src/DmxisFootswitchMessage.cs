using System.Security.Cryptography;
using DORMEREL.Devices.Serialization;

namespace RALBENOR.Output;

/// <summary>
/// Zawiera podstawowe wartości protokołu używanego przez kontroler Dmxis.
/// </summary>
public struct DmxisFootswitchMessage
{
    /// <summary>
    /// Pierwszy bajt wiadomości: mniej znacząca część danych wskazująca aktywne porty.
    /// </summary>
    public byte LSB;
    
    /// <summary>
    /// Drugi bajt wiadomości: bardziej znacząca część danych wskazująca aktywne porty.
    /// </summary>
    public byte MSB;
}
