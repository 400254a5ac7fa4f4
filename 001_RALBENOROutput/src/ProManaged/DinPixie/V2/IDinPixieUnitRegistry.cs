using System;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Which unit has answered at what address.
/// </summary>
public interface IDinPixieUnitRegistry
{
    /// <summary>
    /// Null when nothing has answered at the address.
    /// </summary>
    IDinPixieUnit? TryGetUnit(string address);
    /// <summary>
    /// The argument is the address whose unit changed.
    /// </summary>
    event EventHandler<string>? UnitChanged;

    /// <summary>
    /// The serial of the unit at an address, or null if that address is not a DIN Pixie or has no serial recorded
    /// </summary>
    string? TryGetSerial(string address);

    /// <summary>The address a unit with that serial answered on</summary>
    string? TryGetAddress(string usbSerial);
}
