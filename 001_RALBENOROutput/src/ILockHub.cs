using System.Threading.Tasks;
using DORMEREL.Devices;

namespace RALBENOR.Output;

/// <summary>
/// Określa klasy imlpementujące metody pozwalające na zablokowanie dostępu do urządzenia wyjściowego.
/// </summary>
public interface ILockHub
{
    /// <summary>
    /// Sprawdza, czy lockToken ma prawo wykonywania operacji na podanym urządzeniu.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego urządzenia wyjściowego.</param>
    /// <param name="lockToken">Lock do obiektu restringowanego</param>
    bool CanWorkWithDevice( IDeviceEndpointDescription endpoint, OutputDevices.IOutputDeviceLocker lockToken );

    /// <summary>
    /// Blokuje dostęp do urządzenia wyjściowego pod danym opisem punktu końcowego.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego urządzenia wyjściowego.</param>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    ValueTask<OutputDevices.IOutputDeviceLocker> LockAsync( IDeviceEndpointDescription endpoint, System.Threading.CancellationToken cancellationToken );

    /// <summary>
    /// Zamyka obiekt locker i uwalnia dostęp do urządzenia wyjściowego.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego urządzenia wyjściowego.</param>
    /// <param name="lockToken">Obiekt locker odblokowujący dostęp do urządzenia wyjściowego.</param>
    void Unlock( IDeviceEndpointDescription endpoint, OutputDevices.IOutputDeviceLocker lockToken );

    /// <summary>
    /// Próbuje zablokować dostęp do urządzenia wyjściowego pod danym opisem punktu końcowego.
    /// </summary>
    /// <param name="endpoint">Opis punktu końcowego urządzenia wyjściowego.</param>
    OutputDevices.IOutputDeviceLocker TryLock( IDeviceEndpointDescription endpoint );
}
