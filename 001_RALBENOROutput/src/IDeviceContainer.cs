using System.Threading.Tasks;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices;
using DORMEREL.Devices;

namespace RALBENOR.Output;

/// <summary>
/// Określa klasy zapewniające dostęp do nawiązania połączenia z urządzeniami wyjściowymi.
/// </summary>
public interface IDeviceContainer
{
    /// <summary>
    /// Nawiązuje połączenie z podłączonym urządzeniem wyjściowym na podstawie podanego opisu punktu końcowego.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego.</param>
    /// <param name="logger">Logger</param>
    IConnectedDevice GetConnectedDevice( IDeviceEndpointDescription endpoint, IRalbenorLogger logger );

    /// <summary>
    /// Pobiera obiekt locker służący do blokowania dostępu do urządzenia wyjściowego pod danym opisem punktu końcowego.
    /// </summary>
    /// <param name="endpoint">Adres urządzenia wyjściowego.</param>
    IOutputDeviceLocker GetOutputDeviceLocker( string endpoint );
    
    /// <summary>
    /// Zwalnia resources związane z urządzeniem wyjściowym pod danym opisem punktu końcowego.
    /// </summary>
    /// <param name="address">Adres urządzenia wyjściowego.</param>
    void ReleaseDevice( string address );

    /// <summary>
    /// Zamyka połączenie z urządzeniem wyjściowym pod danym opisem punktu końcowego.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego.</param>
    /// <param name="logger">Logger</param>
    void Close( IDeviceEndpointDescription endpoint, IRalbenorLogger logger );

    /// <summary>
    /// Zmienia loggera w elementach w ramach Containera.
    /// </summary>
    /// <param name="logger">Nowy logger</param>
    void ChangeLogger( IOutputDeviceLogger logger );

    /// <summary>
    /// Dokonuje ponownej próby połączenia z urządzeniem wyjściowym pod danym opisem punktu końcowego.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego.</param>
    /// <param name="logger">Logger</param>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    Task ReconnectAsync( IDeviceEndpointDescription endpoint, IRalbenorLogger logger, System.Threading.CancellationToken cancellationToken );    

    /// <summary>
    /// Sprawdza czy połączenie z urządzeniem jest ustanowione.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego.</param>
    /// <param name="logger">Logger.</param>
    bool CheckConnected( IDeviceEndpointDescription endpoint, IRalbenorLogger logger );
}
