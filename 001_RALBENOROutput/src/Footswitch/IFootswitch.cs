using System;

namespace RALBENOR.Output.Footswitch;

/// <summary>
/// Określa klasę obsługującą zdarzenie zmiany stanu footswitcha.
/// </summary>
public interface IFootswitch
{
    /// <summary>
    /// Reprezentuje tablicę stanów poszczególnych footswitchów.
    /// Pierwszy element odpowiada stanowi pierwszego footswitcha, drugi element odpowiada stanowi drugiego footswitcha.
    /// </summary>
    event EventHandler<bool[]> FootswitchStatusChanged;
    
    /// <summary>
    /// Wykonuje operację przypisaną do zmiany stanu na footswitchu.
    /// </summary>
    /// <param name="sender">Wywołujący operację.</param>
    /// <param name="ports">Tablica stanu footswitcha.</param>
    void OnFootswitchStatusChanged( object sender, bool[] ports );
}
