using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Midi;
using RALBENOR.Output.DeviceRegistry;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.Network;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Merge;
using RALBENOR.Output.ProManaged;

namespace RALBENOR.Output;

/// <summary>
/// Określa klasy zapewniające operacje na obsługiwanych urządzeniach wyjściowych, urządzeniach wejściowych
/// oraz operacje na footswitchu. Szczegóły obsługi footswitchu określone są w klasie <see cref="IFootswitchService"/>.
/// </summary>
public interface IOutputService : INotifyPropertyChanged
{
    /// <summary>
    /// Uzyskuje instancję <see cref="IOutputDeviceLogger"/>.
    /// </summary>
    IOutputDeviceLogger OutputDeviceLogger { get; set; }
    
    /// <summary>
    /// Uzyskuje instancję <see cref="IOutputHub"/>.
    /// </summary>
    IOutputHub OutputHub { get; }
    
    /// <summary>
    /// Uzyskuje instancję <see cref="IOutputDeviceClassificator"/>.
    /// </summary>
    IOutputDeviceClassificator OutputDeviceClassificator { get; }
    
    /// <summary>
    /// Na podstawie podanej konfiguracji inicjuje obsługę footswitchu.
    /// </summary>
    /// <param name="outputConfig">Konfiguracja, na podstawie której wykona inicjalizację.</param>
    void CheckFootSwitch( RALBENOR.Data.OutputConfig outputConfig );
    
    /// <summary>
    /// Resetuje footswitch.
    /// </summary>
    void ResetFootSwitch();
    
    /// <summary>
    /// Sprawdza czy istnieje już footswitch z przekazaną konfiguracją; jeśli tak, zwraca ją, a jeśli nie, tworzy nowy
    /// na podstawie przekazanej konfiguracji i zwraca go.
    /// </summary>
    /// <param name="config">Konfiguracja, na jej podstawie tworzony jest footswitch.</param>
    IFootswitch GetOrCreateFootswitch( RALBENOR.Data.OutputConfig config );

    /// <summary>
    /// Sprawdza czy istnieje już urządzenie MIDI z przekazaną konfiguracją; jeśli tak, zwraca go, a jeśli nie,
    /// tworzy nowe na podstawie przekazanej konfiguracji i zwraca.
    /// </summary>
    /// <param name="config">Konfiguracja, na jej podstawie tworzone jest nowe urządzenie.</param>
    /// <returns>Istniejące lub nowe urządzenie wyjściowe.</returns>
    IMidiDevice GetOrCreateMidiDevice( RALBENOR.Data.OutputConfig config );
    
    /// <summary>
    /// Asynchronicznie wykonuje skanowanie w celu wykrycia podłączonych urządzeń.
    /// </summary>
    /// <param name="cancellationToken">Token, za pomocą którego można przerwać wykonanie operacji.</param>
    Task ScanForDevicesAsync( CancellationToken cancellationToken );

    /// <summary>
    /// Uzyskuje instancję <see cref="IFootswitchService"/>.
    /// </summary>
    IFootswitchService FootswitchService { get; }
    
    /// <summary>
    /// Wartość flagi informującej o aktualnym stanie połączenia USB w wtyczce Outputs.
    /// </summary>
    bool UsbEnabledFlag { get; set; }
    
    /// <summary>
    /// Wartość flagi informującej o aktualnym stanie połączenia ArtNet w wtyczce Outputs.
    /// </summary>
    bool ArtnetEnabledFlag { get; set; }    

    /// <summary>
    /// Wartość flagi informującej o aktualnym stanie połączenia z footswitchem.
    /// </summary>
    public bool FootswitchEnabled { get; set; }

    /// <summary>
    /// Pobiera urządzenia wejściowe pracujące na ArtNet.
    /// </summary>
    IEnumerable<IDeviceDescription> GetArtNetInputDevices();

    /// <summary>
    /// Pobiera urządzenia wejściowe obsługujące DMX w USB.
    /// </summary>
    IEnumerable<IDeviceDescription> GetDmxInputDevices();

    /// <summary>
    /// Dostarcza instancję <see cref="IUniverseReceiver"/> odpowiadającą
    /// podanemu opisowi urządzenia wejściowego.
    /// </summary>
    /// <param name="deviceDescription">Opis urządzenia wejściowego.</param>
    IUniverseReceiver CreateReceiver( IDeviceDescription deviceDescription );

    /// <summary>
    /// Dostarcza instancję <see cref="IUniverseReceiver"/> odpowiadającą
    /// wykrytemu portowi wejściowemu urządzenia DMX/USB.
    /// </summary>
    /// <param name="dmxUsbDevice">Wykryte urządzenie z możliwością odbioru danych DMX/USB.</param>
    IUniverseReceiver CreateReceiver( IDmxUsbDevice dmxUsbDevice );
    
    /// <summary>
    /// Dostarcza instancję <see cref="IDeviceDescription"/> odpowiadającą
    /// odbiornikowi ArtNet na localhost.
    /// </summary>
    /// <param name="name">Nazwa urządzenia wejściowego.</param>
    IDeviceDescription CreateLocalhostArtNetReceiverDescription( string name );

    /// <summary>
    /// Dostarcza instancję <see cref="IDmxUsbDevice"/> odpowiadającą
    /// podanej konfiguracji.
    /// </summary>
    /// <param name="config">Konfiguracja wtyczki Outputs.</param>
    IDmxUsbDevice CreateDmxUsbDevice( RALBENOR.Data.OutputConfig config );

    /// <summary>
    /// Pobiera ustawienia konfiguracji z informacją, które muszą być zapisane w pamięci nieulotnej.
    /// </summary>
    IEnumerable<OutputConfig> GetConfigsToStore();

    /// <summary>
    /// Rozpoczyna proces przywracania połączenia z urządzeniem wyjściowym na podstawie podanej struktury informacji kontrolnej o urządzeniu.
    /// </summary>
    /// <param name="device">Urządzenie do ponownego połączenia.</param>
    Task ReconnectAsync( IOutputDevice device );
    
    /// <summary>
    /// Rozpoczyna proces przywracania połączenia z urządzeniem wyjściowym na podstawie podanej struktury informacji kontrolnej o urządzeniu.
    /// </summary>
    /// <param name="device">Urządzenie do ponownego połączenia.</param>
    /// <param name="cancellationToken">Token do przerwania operacji.</param>
    Task ReconnectAsync( IOutputDevice device, System.Threading.CancellationToken cancellationToken );

    /// <summary>
    /// Aktualizuje port źródłowy ArtNet dla Output i wszystkich urządzeń ArtNet.
    /// </summary>
    /// <param name="artNetSendFromPort">Nowy port źródłowy ArtNet.</param>
    void UpdateArtNetSendFromPort( ushort artNetSendFromPort );

    /// <summary>
    /// Wysyła ramkę do wszystkich aktywnych adapterów używając podanego snapshotu.
    /// </summary>
    ValueTask DispatchFrameAsync( IOutputSnapshot snapshot, CancellationToken cancellationToken );

    /// <summary>
    /// Central device inventory. Provides authoritative list of discovered
    /// devices, their classification, and operational state. Broadcast
    /// snapshot is regenerated on changes; UI consumes this instead of
    /// running its own scan logic.
    /// </summary>
    IDeviceRegistry DeviceRegistry { get; }

    /// <summary>
    /// Fires a grace-OFF transition for any USB device that has not received a
    /// frame for at least the configured grace window. Closes the hardware-unplug
    /// gap: hot-unplugged devices leave their FTDI driver handle open forever and
    /// the adapter keeps writing silently to a dead handle. This method forces a
    /// reconnect attempt after <c>BufferConstants.UsbGraceTimeMs</c>, which on
    /// Windows resurfaces the real access-violation via the FTDI layer and the
    /// adapter flips to isConnected=false via its existing exception handler.
    /// </summary>
    Task ProbeUsbConnectionsAsync( CancellationToken cancellationToken );

    /// <summary>
    /// Stops the service.
    /// </summary>
    void Shutdown();
}
