using System.Collections.Generic;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Avalonia.Utils.Faders;

/// <summary>
/// Wraps one or more faders behind a single user value, for example an 8-bit or a 16-bit pair.
/// </summary>
public interface IFaderUserValueHandler
{
    IEnumerable<IFaderViewModel> Faders { get; }

    /// <summary>
    /// Note: UserValue changes are not propagated when Strobo parameters change.
    /// </summary>
    public double UserValue { get; set; }
        
    public double Value { get; set; }
        
    /// <summary>
    /// Takes a raw byte, unlike the double setters.
    /// </summary>
    void SetValue(byte value);
        
    double Maximum { get; }
        
    double Minimum { get; }
        
    /// <summary>
    /// FullScale is the span a handler's value covers, which differs between 8-bit and 16-bit
    /// handlers.
    /// </summary>
    double FullScale { get; }
}
