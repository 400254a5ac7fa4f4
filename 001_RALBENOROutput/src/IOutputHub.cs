using System;
using System.Threading.Tasks;
using RALBENOR.Output.OutputDevices;
using DORMEREL.Devices;
using ENTTECMH = DORMEREL.Devices.MessageHandlers;
using ENTTECMF = DORMEREL.Devices.MessageFilters;

namespace RALBENOR.Output;

/// <summary>
/// Określa mechanizm wymiany danych do urządzenia wyjściowego.
/// </summary>
public interface IOutputHub : IDisposable
{
    /// <summary>
    /// Uzyskuje instancję <see cref="RALBENOR.Data.Logger.IRalbenorLogger"/>.
    /// </summary>
    RALBENOR.Data.Logger.IRalbenorLogger Logger { get; }
    
    /// <summary>
    /// Wysyła strumień danych do urządzenia określonego podanym opisem punktu końcowego.
    /// </summary>
    /// <param name="deviceDescription">Opis punktu końcowego urządzenia.</param>
    /// <param name="data">Strumień danych do wysłania.</param>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    ValueTask SendAsync( IDeviceEndpointDescription deviceDescription, ReadOnlyMemory<byte> data, System.Threading.CancellationToken cancellationToken );
    
    /// <summary>
    /// Wysyła strumień danych do urządzenia określonego podanym opisem punktu końcowego i obiektem locker.
    /// </summary>
    /// <param name="deviceDescription">Opis punktu końcowego urządzenia.</param>
    /// <param name="data">Strumień danych do wysłania.</param>
    /// <param name="locker">Obiekt lock.</param>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    ValueTask SendAsync( IDeviceEndpointDescription deviceDescription, ReadOnlyMemory<byte> data, IOutputDeviceLocker locker, System.Threading.CancellationToken cancellationToken );
    
    /// <summary>
    /// Dodaje handler obsługujący wiadomość przychodzącą z urządzenia określonego podanym opisem punktu końcowego.
    /// </summary>
    /// <param name="deviceDescription">Opis punktu końcowego urządzenia.</param>
    /// <param name="messageFilter">Filtr wiadomości przychodzących.</param>
    /// <param name="handler">Handler obsługujący wiadomość przychodzącą.</param>
    void AddIncomedMessageHandler( IDeviceEndpointDescription deviceDescription, ENTTECMF.IMessageFilter messageFilter, ENTTECMH.IMessageHandler handler );
    
    /// <summary>
    /// Usuwa handler obsługujący wiadomość przychodzącą z urządzenia określonego podanym opisem punktu końcowego.
    /// </summary>
    /// <param name="deviceDescription">Opis punktu końcowego urządzenia.</param>
    /// <param name="messageFilter">Filtr wiadomości przychodzących.</param>
    /// <param name="handler">Handler obsługujący wiadomość przychodzącą.</param>
    void RemoveIncomedMessageHandler( IDeviceEndpointDescription deviceDescription, ENTTECMF.IMessageFilter messageFilter, ENTTECMH.IMessageHandler handler );
    
    /// <summary>
    /// Tworzy opis punktu końcowego dla docelowego urządzenia na podstawie parametrów ustawionych w podanej konfiguracji.
    /// </summary>
    /// <param name="config">Konfiguracja wtyczki outputs.</param>
    IDeviceEndpointDescription CreateDeviceEndpointDescription( RALBENOR.Data.OutputConfig config );
    
    /// <summary>
    /// Próbuje wysłać strumień danych do urządzenia określonego podanym opisem punktu końcowego.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego urządzenia.</param>
    /// <param name="data">Strumień danych do wysłania.</param>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    ValueTask<bool> TrySendFrameAsync( IDeviceEndpointDescription endpoint, ReadOnlyMemory<byte> data, System.Threading.CancellationToken cancellationToken );
 
    /// <summary>
    /// Blokuje dostęp do urządzenia wyjściowego i zwraca obiekt lock.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego.</param>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    ValueTask<IOutputDeviceLocker> LockAsync( IDeviceEndpointDescription endpoint, System.Threading.CancellationToken cancellationToken );
    
    /// <summary>
    /// Odblokowuje dostęp do urządzenia wyjściowego.
    /// </summary>
    /// <param name="deviceDescription">Opis punktu końcowego odblokowywanego urządzenia.</param>
    /// <param name="locker">Lock do urządzenia wyjściowego.</param>
    void Unlock( IDeviceEndpointDescription deviceDescription, IOutputDeviceLocker locker );
    
    /// <summary>
    /// Wykonuje operację ponownego połączenia się z urządzeniem wyjściowym określonym przez podany opis punktu wyjściowego.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego urządzenia.</param>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    Task ReconnectAsync( IDeviceEndpointDescription endpoint, System.Threading.CancellationToken cancellationToken );
    
    /// <summary>
    /// Wykonuje operację ponownego połączenia się z urządzeniem wyjściowym określonym przez podany opis punktu wyjściowego
    /// oraz lock do tego punktu wyjściowego.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego urządzenia.</param>
    /// <param name="locker">Lock do urządzenia wyjściowego.</param>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    Task ReconnectAsync( IDeviceEndpointDescription endpoint, IOutputDeviceLocker locker, System.Threading.CancellationToken cancellationToken );

    /// <summary>
    /// Sprawdza czy jest połączenie z urządzeniem wyjściowym pod danym opisem punktu końcowego.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego.</param>
    bool CheckConnected( IDeviceEndpointDescription endpoint );
}
