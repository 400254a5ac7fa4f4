using RALBENOR.Data.Footswitch;

namespace RALBENOR.Output.Footswitch;

/// <summary>
/// Określa klasę kontenera dla akcji footswitcha.
/// </summary>
public interface IFootswitchActionsContainer
{
    /// <summary>
    /// Pobiera akcję dla danego typu akcji.
    /// </summary>
    /// <param name="actionType">Typ akcji do pobrania.</param>
    IFootswitchAction? GetAction( ActionType actionType );
    
    /// <summary>
    /// Ustawia akcję dla danego typu akcji.
    /// </summary>
    /// <param name="actionType">Typ akcji do ustawienia.</param>
    /// <param name="action">Akcja do ustawienia.</param>
    void SetAction( ActionType actionType, IFootswitchAction? action );
}
