using System;
using System.Collections.Immutable;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using ENTTECMH = DORMEREL.Devices.MessageHandlers;
using ENTTECSER = DORMEREL.Devices.Serialization;
using RALBENOR.Data;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Midi;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.Network;
using RALBENOR.Output.DeviceRegistry;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.OutputDevices.ESP;
using RALBENOR.Output.OutputDevices.Serializers;
using RALBENOR.Output.OutputDevices.Serializers.Rdm;
using RALBENOR.Data.Logger;
using RALBENOR.Merge;
using RALBENOR.Output.ProManaged;

namespace RALBENOR.Output;

/// <summary>
/// Umożliwia uzyskanie instancji obiektów należących do warstwy Output.Devices.
/// </summary>
public interface IOutputFabric
{
    /// <summary>
    /// Uzyskuje instancję <see cref="IUdpHub"/>.
    /// </summary>
    IUdpHub UdpHub { get; }
    
    /// <summary>
    /// Uzyskuje instancję <see cref="IEspFabric"/>.
    /// </summary>
    IEspFabric EspFabric { get; }
    
    /// <summary>
    /// Uzyskuje instancję <see cref="IOutputHub"/>.
    /// </summary>
    IOutputHub OutputHub { get; }
    
    /// <summary>
    /// Uzyskuje instancję <see cref="ENTTECSER.IDataSerializer"/>.
    /// </summary>
    ENTTECSER.IDataSerializer DataSerializer { get; }
    
    /// <summary>
    /// Udostępnia czas z serwera Hub względem serwera.
    /// </summary>
    ITimingProvider TimingProvider { get; }

    /// <summary>
    /// Zwraca instancję detektora urządzeń ESP.
    /// </summary>
    /// <param name="ralbenorLogger">Logger.</param>
    IEspDeviceDetector GetEspDeviceDetector( IRalbenorLogger ralbenorLogger );
    
    /// <summary>
    /// Zwraca obiekt ustawień dla DMX Control Panela.
    /// </summary>
    OutputConfig GetConfigBase( DeviceType deviceType );
    
    /// <summary>
    /// Zwraca interfejs do obsługi urządzenia IO.
    /// </summary>
    IOutputDeviceInterop CreateDeviceInterop( IDeviceEndpointDescription endpoint, TimeSpan timeout );
    
    /// <summary>
    /// Tworzy instancję serializera obiektu typu <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">Typ, do którego serializer będzie serializował.</typeparam>
    /// <param name="data">Obiekt, do którego będzie serializował.</param>
    IMessageSerializer CreateStructSerializer<T>( T data ) where T : struct;
    
    /// <summary>
    /// Tworzy filtr do nasłuchiwania wiadomości <see cref="DormerelDmxUsbProRdm"/>.
    /// </summary>
    IMessageFilter CreateDormerelUsbDmxRdmMessageFilter();

    /// <summary>
    /// Tworzy serializer strony firmware przesyłanej wiadomością RDM.
    /// </summary>
    /// <param name="destinationUid">UID urządzenia docelowego.</param>
    /// <param name="sourceUid">UID urządzenia źródłowego.</param>
    /// <param name="transactionNumber">Numer transakcji.</param>
    /// <param name="portId">ID portu.</param>
    /// <param name="pageNumber">Numer strony firmware.</param>
    /// <param name="pageData">Dane strony firmware.</param>
    IMessageSerializer CreateRdmFirmwarePageSerializer( byte[] destinationUid, byte[] sourceUid, byte transactionNumber, byte portId, ushort pageNumber, byte[] pageData );

    /// <summary>
    /// Tworzy serializer strony firmware przesyłanej wiadomością RDM do urządzeń Dormerel DMX USB Pro.
    /// </summary>
    /// <param name="destinationUid">UID urządzenia docelowego.</param>
    /// <param name="sourceUid">UID urządzenia źródłowego.</param>
    /// <param name="transactionNumber">Numer transakcji.</param>
    /// <param name="portId">ID portu.</param>
    /// <param name="pageNumber">Numer strony firmware.</param>
    /// <param name="pageData">Dane strony firmware.</param>
    IMessageSerializer CreateDormerelDmxUsbProRdmFirmwarePageSerializer( byte[] destinationUid, byte[] sourceUid, byte transactionNumber, byte portId, ushort pageNumber, byte[] pageData );

    /// <summary>
    /// Tworzy serializer wiadomości RDM.
    /// </summary>
    /// <param name="parameterId">ID parametru RDM.</param>
    /// <param name="data">Dane parametru.</param>
    IMessageSerializer CreateRdmSerializer( ushort parameterId, byte[] data );

    /// <summary>
    /// Fabryka do tworzenia serializowalnych obiektów.
    /// </summary>
    /// <param name="destinationUid">
    /// Unikalny identyfikator urządzenia do którego ma trafić wiadomość. 
    /// </param>
    /// <param name="sourceUid">Unikalny identyfikator urządzenia nadającego.</param>
    /// <param name="transactionNumber">
    /// Generowany kolejkowo numer potwierdzenia. Stanowi numer wiadomości.
    /// </param>
    /// <param name="portId">
    /// Wyświetlany iterator linii RDM, przez którą ma być rozgłoszona wiadomość.
    /// </param>
    /// <param name="commandClass">
    /// Wartość definiująca kierunek zapytania.
    /// </param>
    /// <param name="parameterId">
    /// Definiuje właściwość, która ma być odczytana lub zmodyfikowana przez zapytanie, na przykład: status bezpieczeństwa odbiornika.
    /// </param>
    /// <param name="parameterData">
    /// Widmo danych, do których referują zapytania [get/set], umożliwiających odczyt właściwości lub jej zmianę, na przykład: przypisane id strefy w systemie RDM.
    /// </param>
    IMessageSerializer CreateRdmSerializer( byte[] destinationUid, byte[] sourceUid, byte transactionNumber, byte portId, byte commandClass, ushort parameterId, byte[] parameterData );

    /// <summary>
    /// Fabryka do tworzenia serializowalnych obiektów.
    /// </summary>
    /// <param name="destinationUid">
    /// Unikalny identyfikator urządzenia do którego ma trafić wiadomość. 
    /// </param>
    /// <param name="sourceUid">Unikalny identyfikator urządzenia nadającego.</param>
    /// <param name="transactionNumber">
    /// Generowany kolejkowo numer potwierdzenia. Stanowi numer wiadomości.
    /// </param>
    /// <param name="portId">
    /// Wyświetlany iterator linii RDM, przez którą ma być rozgłoszona wiadomość.
    /// </param>
    /// <param name="commandClass">
    /// Wartość definiująca kierunek zapytania.
    /// </param>
    /// <param name="parameterId">
    /// Definiuje właściwość, która ma być odczytana lub zmodyfikowana przez zapytanie, na przykład: status bezpieczeństwa odbiornika.
    /// </param>
    IMessageSerializer CreateRdmSerializer( byte[] destinationUid, byte[] sourceUid, byte transactionNumber, byte portId, byte commandClass, ushort parameterId );

    /// <summary>
    /// Tworzy serializer wiadomości Dormerel Dmx USB Pro Rdm.
    /// </summary>
    /// <param name="parameterId">ID parametru RDM.</param>
    /// <param name="data">Dane parametru.</param>
    IMessageSerializer CreateDormerelDmxUsbProRdmMessageSerializer( ushort parameterId, byte[] data );

    /// <summary>
    /// Fabryka do tworzenia serializowalnych obiektów.
    /// </summary>
    /// <param name="dmxUsbProLabel">
    /// Etykieta oznaczająca format przekazywanych wiadomości protokołem DMX512 w trakcie komunikacji z urządzeniami Dormerel DMX USB Pro.
    /// </param>
    /// <param name="destinationUid">
    /// Unikalny identyfikator urządzenia do którego ma trafić wiadomość. 
    /// </param>
    /// <param name="sourceUid">Unikalny identyfikator urządzenia nadającego.</param>
    /// <param name="transactionNumber">
    /// Generowany kolejkowo numer potwierdzenia. Stanowi numer wiadomości.
    /// </param>
    /// <param name="portId">
    /// Wyświetlany iterator linii RDM, przez którą ma być rozgłoszona wiadomość.
    /// </param>
    /// <param name="commandClass">
    /// Wartość definiująca kierunek zapytania.
    /// </param>
    /// <param name="parameterId">
    /// Definiuje właściwość, która ma być odczytana lub zmodyfikowana przez zapytanie, na przykład: status bezpieczeństwa odbiornika.
    /// </param>
    IMessageSerializer CreateDormerelDmxUsbProRdmMessageSerializer( byte dmxUsbProLabel, byte[] destinationUid, byte[] sourceUid, byte transactionNumber, byte portId, byte commandClass, ushort parameterId );

    /// <summary>
    /// Fabryka do tworzenia serializowalnych obiektów.
    /// </summary>
    /// <param name="dmxUsbProLabel">
    /// Etykieta oznaczająca format przekazywanych wiadomości protokołem DMX512 w trakcie komunikacji z urządzeniami Dormerel DMX USB Pro.
    /// </param>
    /// <param name="destinationUid">
    /// Unikalny identyfikator urządzenia do którego ma trafić wiadomość. 
    /// </param>
    /// <param name="sourceUid">Unikalny identyfikator urządzenia nadającego.</param>
    /// <param name="transactionNumber">
    /// Generowany kolejkowo numer potwierdzenia. Stanowi numer wiadomości.
    /// </param>
    /// <param name="portId">
    /// Wyświetlany iterator linii RDM, przez którą ma być rozgłoszona wiadomość.
    /// </param>
    /// <param name="commandClass">
    /// Wartość definiująca kierunek zapytania.
    /// </param>
    /// <param name="parameterId">
    /// Definiuje właściwość, która ma być odczytana lub zmodyfikowana przez zapytanie, na przykład: status bezpieczeństwa odbiornika.
    /// </param>
    /// <param name="parameterData">
    /// Widmo danych, do których referują zapytania [get/set], umożliwiających odczyt właściwości lub jej zmianę, na przykład: przypisane id strefy w systemie RDM.
    /// </param>
    IMessageSerializer CreateDormerelDmxUsbProRdmMessageSerializer( byte dmxUsbProLabel, byte[] destinationUid, byte[] sourceUid, byte transactionNumber, byte portId, byte commandClass, ushort parameterId, byte[] parameterData );
    
    /// <summary>
    /// Tworzy serializer wiadomości Dormerel Device Sync
    /// </summary>
    /// <param name="label">Label wiadomości</param>
    IMessageSerializer CreateDormerelDmxDeviceSerializer( byte label );
    
    /// <summary>
    /// Tworzy serializer wiadomości Dormerel Device Sync
    /// </summary>
    /// <param name="data">Dane do przekazania</param>
    /// <param name="label">Label wiadomości</param>
    IMessageSerializer CreateDormerelDmxDeviceSerializer( byte label, byte[] data );

    /// <summary>
    /// Tworzy serializer wiadomości Dormerel Device Sync
    /// </summary>
    /// <param name="data">Dane do przekazania</param>
    /// <param name="label">Label wiadomości</param>
    IMessageSerializer CreateDormerelDmxDeviceSerializer<T>( byte label, T data ) where T : struct;

    /// <summary>
    /// Tworzy instancję serializera parametru RDM.
    /// </summary>
    /// <param name="rdmParameter">Obiekt, do którego będzie serializował.</param>
    IMessageSerializer CreateRdmParameterSerializer( IRdmParameter rdmParameter );
    
    /// <summary>
    /// Tworzy handler wiadomości <see cref="DormerelDmxUsbProRdm"/>.
    /// </summary>
    /// <param name="labelOffset">Offset od końca wiadomości, na którym znajduje się Label.</param>
    /// <param name="label">Label wiadomości.</param>
    /// <typeparam name="T">Informacja, do którego typu będzie deserializować wiadomość.</typeparam>
    ENTTECMH.IMessageDeviceHandler<T> CreateDormerelDmxDeviceMessageHandler<T>( int labelOffset, byte label ) where T : struct;

    /// <summary>
    /// Tworzy handler wiadomości <see cref="DormerelDmxUsbProRdm"/> deserializujący do tablicy bajtów.
    /// </summary>
    /// <param name="labelOffset">Offset od końca wiadomości, na którym znajduje się Label.</param>
    /// <param name="label">Label wiadomości.</param>
    ENTTECMH.IMessageDeviceHandler<byte[]> CreateDormerelDmxDeviceMessageHandler( int labelOffset, byte label );

    /// <summary>
    /// Tworzy parę filtr/handler do nasłuchu wiadomości wychodzących z biblioteki Dormerel.
    /// </summary>
    void CreateMessageSniffer( out DORMEREL.Devices.MessageFilters.IMessageFilter messageFilter, out ENTTECMH.IMessageDeviceHandler<byte[]> messageHandler );
    
    /// <summary>
    /// Tworzy wrapper na urządzenie Dormerel DMX USB Pro. 
    /// </summary>
    /// <param name="deviceInterop">Poprzez który odbywa się wymiana danych z urządzeniem.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="timingProvider">Dostarcza czas połączeń.</param>
    IRdmDevice GetDormerelDmxRdmDevice( IDormerelDmxDeviceInterop deviceInterop, IRalbenorLogger logger, ITimingProvider timingProvider );
}
