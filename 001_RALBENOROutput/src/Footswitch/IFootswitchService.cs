using RALBENOR.Data.Footswitch;
namespace RALBENOR.Output.Footswitch;

/// <summary>
/// Określa klasę obsługującą footswitch.
/// </summary>
public interface IFootswitchService
{
    /// <summary>
    /// Przypisuje podane urządzenie do obsługi footswitcha.
    /// </summary>
    /// <param name="footswitch">Urządzenie odpowiedzialne za obsługę footswitcha.</param>
    void UseFootswitch( IFootswitch footswitch );
    
    /// <summary>
    /// Dodaje akcję wywoływaną po pojedynczym kliknięciu w footswitch.
    /// </summary>
    /// <param name="channelIndex">Indeks porytu footswitcha.</param>
    /// <param name="action">Dodawana akcja.</param>
    void AddSingleClickAction( int channelIndex, IFootswitchAction action );
    
    /// <summary>
    /// Usuwa akcję wywoływaną po pojedynczym kliknięciu w footswitch.
    /// </summary>
    /// <param name="channelIndex">Indeks porytu footswitcha.</param>
    /// <param name="action">Usuwana akcja.</param>
    void RemoveSingleClickAction( int channelIndex, IFootswitchAction action );
    
    /// <summary>
    /// Dodaje akcję wywoływaną po podwójnym kliknięciu w footswitch.
    /// </summary>
    /// <param name="channelIndex">Indeks porytu footswitcha.</param>
    /// <param name="action">Dodawana akcja.</param>
    void AddDoubleClickAction( int channelIndex, IFootswitchAction action );
    
    /// <summary>
    /// Usuwa akcję wywoływaną po podwójnym kliknięciu w footswitch.
    /// </summary>
    /// <param name="channelIndex">Indeks porytu footswitcha.</param>
    /// <param name="action">Usuwana akcja.</param>
    void RemoveDoubleClickAction( int channelIndex, IFootswitchAction action );
    
    /// <summary>
    /// Dodaje akcję wywoływaną po przytrzymaniu footswitcha.
    /// </summary>
    /// <param name="channelIndex">Indeks porytu footswitcha.</param>
    /// <param name="action">Dodawana akcja.</param>
    void AddClickAndHoldAction( int channelIndex, IFootswitchAction action );
    
    /// <summary>
    /// Usuwa akcję wywoływaną po przytrzymaniu footswitcha.
    /// </summary>
    /// <param name="channelIndex">Indeks porytu footswitcha.</param>
    /// <param name="action">Usuwana akcja.</param>
    void RemoveClickAndHoldAction( int channelIndex, IFootswitchAction action );
    
    /// <summary>
    /// Konfiguruje implementację obsługi footswitcha.
    /// </summary>
    /// <param name="config">Konfiguracja.</param>
    /// <param name="actionsContainer">Kontener akcji.</param>
    void ConfigureService( FootswitchConfig config, IFootswitchActionsContainer actionsContainer );

    /// <summary>
    /// Uzyskuje instancję <see cref="IFootswitchChannelStatusToClickConverter"/> dla pierwszego portu footswitcha.
    /// </summary>
    IFootswitchChannelStatusToClickConverter Footswitch0 { get; }
    
    /// <summary>
    /// Uzyskuje instancję <see cref="IFootswitchChannelStatusToClickConverter"/> dla drugiego portu footswitcha.
    /// </summary>
    IFootswitchChannelStatusToClickConverter Footswitch1 { get; }
    
    /// <summary>
    /// Uzyskuje lub ustawia czas w ciągu którego dwie następujące po sobie kliknięcia liczone są jako podwójne.
    /// </summary>
    int FootswitchDoubleClickTimeMs { get; set; }
    
    /// <summary>
    /// Uzyskuje lub ustawia czas przetrzymania, po którym naciśnięcie footswitcha liczone jest jako przytrzymanie.
    /// </summary>
    int FootswitchClickAndHoldTimeMs { get; set; }
}
