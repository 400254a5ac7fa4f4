/*
 * Converts fixture and DMX channel data between state, model, custom, store and view-model forms,
 * and custom fixtures to and from JSON. A fixture is converted by turning each fader into a custom
 * fader and each fader's settings into a channel config. Every channel-config view-model overload
 * ends in the DmxChannelConfig overload, which resolves an unknown channel type and localizes each
 * value mapping. Oscillator libraries are copied field by field in both directions. The class
 * keeps no state, so its methods can be called in any order.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.Store;
using RALBENOR.Data.ViewModels;
using RALBENOR.Data.Enums;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using System.Collections.Immutable;
using System.Text.Json;
using ReactiveUI;

namespace RALBENOR.Utils
{
    public sealed class RalbenorDataConverter : IRalbenorDataConverter
    {
        /// <summary>
        /// The empty constructor
        /// </summary>
        public RalbenorDataConverter()
        {
        }

        public CustomFixture ConvertToCustomFixture(FixtureGroupState fixture)
        {
            Guard.IsNotNull(fixture);

            // The converted value is thrown away; the conversion makes a fader count above 65535
            // raise OverflowException before any fader is converted.
            var _ = Convert.ToUInt16(fixture.Faders.Count);

            // Faders keep their order, and each one's Settings become its channel config.
            var faders = fixture.Faders
                .Select(ConvertToCustomFader)
                .ToArray();

            var mode = new CustomDmxMode
            {
                Faders = faders
            };

            // The fixture's database id and name carry over as the custom fixture's Id and Name.
            return new CustomFixture
            {
                Id = fixture.DatabaseId,
                Name = fixture.FixtureName,
                DmxMode = mode
            };
        }

        public CustomFader ConvertToCustomFader(FixtureFaderState fader)
        {
            var channelConfig = fader.Settings;
            // A null Settings is rejected by the guard inside ConvertToCustomDmxChannelConfig.
            var customChannelConfig = ConvertToCustomDmxChannelConfig(channelConfig);

            return new CustomFader
            {
                ChannelConfig = customChannelConfig
            };
        }

        public CustomDmxChannelConfig ConvertToCustomDmxChannelConfig(DmxChannelConfigState channelConfig)
        {
            Guard.IsNotNull(channelConfig);

            return new CustomDmxChannelConfig
            {
                Name = channelConfig.Name,
                Type = channelConfig.Type,
                Mappings = [.. channelConfig.Mappings],
            };
        }

        public DmxValueMappingViewModel ConvertToDmxValueMappingViewModel(DmxValueMapping model, ILocalizationViewModel localization)
        {
            Guard.IsNotNull(model);
            Guard.IsNotNull(localization);

            return new DmxValueMappingViewModel
            {
                Type = localization.Localize(model.Type, true),
                Minimum = model.Minimum,
                Maximum = model.Maximum,
                Value = model.Value
            };
        }

        public DmxValueMapping ConvertToDmxValueMapping(DmxValueMappingViewModel model)
        {
            Guard.IsNotNull(model);

            // Type holds a localized wrapper whose InitialValue gives back the mapping type; a
            // missing Type falls back to Numerical.
            var type = model.Type?.InitialValue ?? DmxMappingType.Numerical;

            return new DmxValueMapping
            {
                Type = type,
                Minimum = model.Minimum,
                Maximum = model.Maximum,
                Value = model.Value
            };
        }

        public DmxChannelConfigViewModel ConvertToDmxChannelConfigViewModel(DmxChannelConfig model, ILocalizationViewModel localization)
        {
            Guard.IsNotNull(model);

            var channelType = model.ChannelType;
            // Only a stored Unknown is resolved from the Type string and Name; any other stored
            // channel type is kept as it is.
            if (channelType == ChannelType.Unknown)
            {
                channelType = ChannelTypeParser.Parse(model.Type, model.Name);
            }

            var viewModel = new DmxChannelConfigViewModel
            {
                Name = model.Name,
                Type = model.Type,
                ChannelType = channelType,
                Metadata = model.Metadata,
            };

            // Mappings are appended, in model order, to the collection the new view model already
            // exposes, each localized with the given localization.
            var mappings = viewModel.Mappings;

            foreach (var mapping in model.Mappings)
            {
                var mappingViewModel = ConvertToDmxValueMappingViewModel(mapping, localization);
                mappings.Add(mappingViewModel);
            }

            return viewModel;
        }

        public DmxChannelConfigViewModel ConvertToDmxChannelConfigViewModel(CustomDmxChannelConfig model, ILocalizationViewModel localization)
        {
            Guard.IsNotNull(model);
            Guard.IsNotNull(localization);

            // Custom configs carry no channel type, so it is always parsed here; Metadata is not
            // copied and stays at its default before the shared overload builds the view model.
            var channelType = ChannelTypeParser.Parse(model.Type, model.Name);
            var channelConfig = new DmxChannelConfig
            {
                Name = model.Name,
                Type = model.Type,
                ChannelType = channelType,
                Mappings = [.. model.Mappings],
            };

            return ConvertToDmxChannelConfigViewModel(channelConfig, localization);
        }

        /// <summary>
        /// Converts a <see cref="DmxChannelConfigState"/> to a <see cref="DmxChannelConfigViewModel"/>.
        /// </summary>
        /// <param name="model">The <see cref="DmxChannelConfigState"/> to convert.</param>
        /// <param name="localization">The <see cref="ILocalizationViewModel"/> context for localization.</param>
        /// <returns>The converted <see cref="DmxChannelConfigViewModel"/>.</returns>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="model"/> is null.</exception>
        public DmxChannelConfigViewModel ConvertToDmxChannelConfigViewModel(DmxChannelConfigState model, ILocalizationViewModel localization)
        {
            Guard.IsNotNull(model);
            Guard.IsNotNull(localization);

            // Going through the DmxChannelConfig overload keeps channel-type resolution and
            // mapping localization in one place for every source type.
            var modelAgain = DmxChannelConfigState.ConvertToModel(model);

            return ConvertToDmxChannelConfigViewModel(modelAgain, localization);
        }

        public DmxChannelConfig ConvertToDmxChannelConfig(DmxChannelConfigViewModel model)
        {
            Guard.IsNotNull(model);

            // Each mapping view model is turned back into a DmxValueMapping, so a mapping with no
            // Type comes out as Numerical.
            var mappings = model.Mappings.Select(ConvertToDmxValueMapping).ToList();

            return new DmxChannelConfig
            {
                Name = model.Name,
                Type = model.Type,
                ChannelType = model.ChannelType,
                Metadata = model.Metadata,
                Mappings = mappings
            };
        }

        public string ConvertCustomFixtureToJson(CustomFixture fixture)
        {
            Guard.IsNotNull(fixture);
            // The fixture is wrapped in a one-element array so the JSON has the same array shape
            // that ConvertJsonToCustomFixtures reads back.
            return JsonSerializer.Serialize(new[] { fixture });
        }

        public CustomFixture[] ConvertJsonToCustomFixtures(string json)
        {
            // A JSON null literal yields an empty array instead of null; malformed JSON throws
            // JsonException and a null string throws ArgumentNullException.
            return JsonSerializer.Deserialize<CustomFixture[]>(json) ?? [];
        }

        public IFaderInFixtureViewModel ConvertToFaderInFixtureViewModel(IFaderViewModel fader, int offset)
        {
            // The index from MidiUtils must fit in a ushort; a negative or larger result throws
            // OverflowException before the view model is built.
            var index = Convert.ToUInt16(MidiUtils.ConvertOffsetToHumanReadableIndex(offset));
            return new FaderInFixtureViewModel(fader)
            {
                FaderIndex = index
            };
        }

        public OscillatorInLibraryState ConvertToOscillatorLibraryState(OscillatorInLibraryStore library)
        {
            Guard.IsNotNull(library);

            // Store and state oscillators mirror each other field for field, so a field added to
            // one needs adding here and in the reverse conversion.
            return new()
            {
                Amount = library.Amount,
                Chase = library.Chase,
                Name = library.Name,
                Phase = library.Phase,
                Shape = library.Shape,
                Speed = library.Speed,
                Func = library.Func,
            };
        }

        public OscillatorInLibraryStore ConvertToOscillatorLibraryStore(OscillatorInLibraryState library)
        {
            Guard.IsNotNull(library);

            return new()
            {
                Amount = library.Amount,
                Chase = library.Chase,
                Name = library.Name,
                Phase = library.Phase,
                Shape = library.Shape,
                Speed = library.Speed,
                Func = library.Func,
            };
        }

        public OscillationLibraryStore ConvertToOscillatorsLibraryStore(OscillationLibraryState library)
        {
            Guard.IsNotNull(library);

            // Oscillators keep their order through both library conversions.
            var storedOscillators = library.Oscillators.Select(ConvertToOscillatorLibraryStore).ToArray();

            return new()
            {
                Oscillators = storedOscillators
            };
        }

        public OscillationLibraryState ConvertToOscillatorsLibraryState(OscillationLibraryStore library)
        {
            Guard.IsNotNull(library);

            var stateOscillators = library
                .Oscillators
                .Select(ConvertToOscillatorLibraryState)
                .ToArray();

            return new()
            {
                Oscillators = Utils.WithValueSemantics(stateOscillators.ToImmutableArray())
            };
        }
    }
}
