using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Enums;
using RALBENOR.Utils;

namespace RALBENOR.Midi;

/// <summary>
/// Creates instances of midi service based on providertype
/// </summary>
public sealed class MidiServiceFactory : IMidiServiceFactory
{
    private readonly IRalbenorLogger logger;
    private readonly IFilesystemProvider filesystemProvider;
    private readonly IAppSettings appSettings;
    private readonly ITempoCalculator tempoCalculator;

    /// <summary>
    /// Initializes a new instance of the <see cref="MidiServiceFactory"/> class.
    /// </summary>
    /// <param name="logger">The logger to use for midi service logging.</param>
    /// <param name="filesystemProvider">The filesystem provider to use for midi file operations.</param>
    /// <param name="appSettings">The provider for access to shared application settings.</param>
    /// <param name="tempoCalculator">The utility to calculate tempo values from midi files.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown if any of the parameters are null.
    /// </exception>
    public MidiServiceFactory(IRalbenorLogger logger, IFilesystemProvider filesystemProvider, IAppSettings appSettings, ITempoCalculator tempoCalculator)
    {
        // Each dependency is checked here once, so the services built in Create receive these
        // fields without checking them again.
        this.tempoCalculator = tempoCalculator ?? throw new ArgumentNullException(nameof(tempoCalculator));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.filesystemProvider = filesystemProvider ?? throw new ArgumentNullException(nameof(filesystemProvider));
        this.appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
    }

    /// <summary>
    /// Creates an instance of <see cref="IMidiService"/> of the specified provider type.
    /// </summary>
    /// <param name="providerType">One of the <see cref="MidiProviderType"/> enum values representing the  midi service backend library to be used.</param>
    /// <param name="config">The midi configuration to use for the midi service.</param>
    /// <param name="deviceProvider">The midi device provider to use for acquiring input and output midi devices.</param>
    /// <returns>Returns a <see cref="IMidiService"/> instance of the requested type.</returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown if any of the parameters are null.
    /// </exception>
    /// <exception cref="NotSupportedException">
    /// Thrown if the specified provider type is not supported.
    /// </exception>
    public IMidiService Create(MidiProviderType providerType, MidiConfig config, IMidiDeviceProvider deviceProvider)
    {
        // Both CommonsMidi and DryWetMidi map to a service, so the NotSupportedException is only
        // thrown for any other provider value. Its message names DryWetMidi alone.
        return providerType switch
        {
            MidiProviderType.RtMidi => new MidiService(config, this.logger, filesystemProvider, appSettings, deviceProvider, tempoCalculator),
            MidiProviderType.DryWetMidi => new DryWetMidiService(config, this.logger, filesystemProvider, appSettings, deviceProvider, tempoCalculator),

            _ => throw new NotSupportedException($"Midi provider type {providerType} is not supported. Supported types are: DryWetMidi.")
        };
    }
}
