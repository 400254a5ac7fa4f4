using System.Threading.Tasks;

namespace RALBENOR.Output;

/// <summary>
/// Określa ustawienia działania wtyczki Outputs.
/// </summary>
public interface IConfiguration
{
    /// <summary>
    /// Aktualizuje lokalne ustawienia konfiguracji wtyczki Outputs na podstawie zdalnie hostowanego pliku konfiguracyjnego.
    /// </summary>
    event System.EventHandler ConfigurationUpdated;

    /// <summary>
    /// Pobiera ustawienia konfiguracji wtyczki Outputs z magazynu danych udostępnionego przez Hub.
    /// </summary>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    ValueTask GetConfigAsync( System.Threading.CancellationToken cancellationToken );

    /// <summary>
    /// Ustawia domyślne ustawienia działania wtyczki Outputs.
    /// </summary>
    ValueTask SetDefaultConfigAsync( System.Threading.CancellationToken cancellationToken );
}
