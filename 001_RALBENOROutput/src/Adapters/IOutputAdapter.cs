using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Merge;

namespace RALBENOR.Output.Adapters;

/// <summary>
/// Abstrakcja adaptera wyjść protokołowych. Jeden adapter per instancja urządzenia wyjściowego
/// (USB Dormerel, ArtNet, sACN) albo per grupa sieciowa (Network = ArtNet + sACN).
/// </summary>
public interface IOutputAdapter : IDisposable
{
    /// <summary>
    /// Identyfikator docelowego urządzenia — port COM dla USB Dormerel,
    /// adres broadcastowy dla sieciowych adapterów.
    /// </summary>
    string DeviceAddress { get; }

    /// <summary>
    /// Czy adapter ma żywe połączenie (port otwarty, socket live).
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Wysyła ramkę używając snapshotu stanu i tabeli routingu adaptera.
    /// </summary>
    ValueTask SendFrameAsync(
        IOutputSnapshot               snapshot,
        ImmutableArray<DeviceRouteEntry> routes,
        CancellationToken             cancellationToken );

    /// <summary>
    /// Otwiera połączenie z urządzeniem.
    /// </summary>
    void Open();

    /// <summary>
    /// Zamyka połączenie z urządzeniem, zwalnia zasoby.
    /// </summary>
    void Close();
}
