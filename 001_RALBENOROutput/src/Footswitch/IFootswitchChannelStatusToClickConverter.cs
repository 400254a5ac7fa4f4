using System;
using RALBENOR.Data.Footswitch;

namespace RALBENOR.Output.Footswitch;

/// <summary>
/// Określa klasę przetwarzającą sygnał z footswitcha na uproszczoną reprezentację.
/// </summary>
public interface IFootswitchChannelStatusToClickConverter : IDisposable
{
    /// <summary>
    /// Reprezentuje zdarzenie pojedynczego kliknięcia w footswitch.
    /// </summary>
    event EventHandler? SingleClick;
    
    /// <summary>
    /// Reprezentuje zdarzenie podwójnego kliknięcia w footswitch.
    /// </summary>
    event EventHandler? DoubleClick;
    
    /// <summary>
    /// Reprezentuje zdarzenie przytrzymania footswitcha.
    /// </summary>
    event EventHandler? ClickAndHold;
    
    /// <summary>
    /// Footswitch używany w konwerterze.
    /// </summary>
    IFootswitch? Footswitch { get; set; }
    
    /// <summary>
    /// Czas w ciągu którego naciśnięcia liczone są jako podwójne.
    /// </summary>
    TimeSpan DoubleClickTime { get; set; }
    
    /// <summary>
    /// Czas przytrzymania, po którym naciśnięcie footswitcha liczone jest jako przytrzymanie.
    /// </summary>
    TimeSpan ClickAndHoldTime { get; set; }
    
    /// <summary>
    /// Typ footswitcha.
    /// </summary>
    FootswitchType ChannelType { get; set; }
    
    /// <summary>
    /// Indeks kanału footswitcha.
    /// </summary>
    int ChannelIndex { get; }
}
