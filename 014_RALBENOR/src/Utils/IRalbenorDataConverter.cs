/*
 * Converts fixture data between layers. DMX value mappings and channel configurations move between
 * models, state records and view models, and the view model side needs localization to be built.
 * Custom fixtures are written to and read from JSON and can be built from fixture group state,
 * faders and channel configs, while oscillation libraries move between store and state forms.
 * Several conversions come in pairs, so a value can go to a view model or state form and come
 * back.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils;

public interface IRalbenorDataConverter
{
    DmxValueMappingViewModel ConvertToDmxValueMappingViewModel(DmxValueMapping model, ILocalizationViewModel localization);

    DmxValueMapping ConvertToDmxValueMapping(DmxValueMappingViewModel model);

    DmxChannelConfigViewModel ConvertToDmxChannelConfigViewModel(DmxChannelConfig model, ILocalizationViewModel localization);

    /// <summary>
    /// A channel config view model can be built from the model, a patch custom config or state, but
    /// converting it back always yields the model form.
    /// </summary>
    DmxChannelConfigViewModel ConvertToDmxChannelConfigViewModel(Data.Models.Patch.CustomDmxChannelConfig channelConfig, ILocalizationViewModel localization);

    DmxChannelConfigViewModel ConvertToDmxChannelConfigViewModel(DmxChannelConfigState model, ILocalizationViewModel localization);

    DmxChannelConfig ConvertToDmxChannelConfig(DmxChannelConfigViewModel model);

    string ConvertCustomFixtureToJson(Data.Models.Patch.CustomFixture fixture);

    /// <summary>
    /// Returns an array, so one JSON text can hold several fixtures, while
    /// ConvertCustomFixtureToJson writes a single one.
    /// </summary>
    Data.Models.Patch.CustomFixture[] ConvertJsonToCustomFixtures(string json);

    Data.Models.Patch.CustomFixture ConvertToCustomFixture(FixtureGroupState fixture);

    /// <summary>
    /// offset is an int while IFaderInFixtureViewModel.FaderIndex is a ushort, so values outside 0
    /// to 65535 cannot be stored there as they are.
    /// </summary>
    Data.ViewModels.IFaderInFixtureViewModel ConvertToFaderInFixtureViewModel(IFaderViewModel fader, int offset);

    Data.Models.Patch.CustomFader ConvertToCustomFader(FixtureFaderState fader);

    Data.Models.Patch.CustomDmxChannelConfig ConvertToCustomDmxChannelConfig(DmxChannelConfigState channelConfig);

    OscillationLibraryState ConvertToOscillatorsLibraryState(Data.Models.Store.OscillationLibraryStore library);

    OscillatorInLibraryState ConvertToOscillatorLibraryState(Data.Models.Store.OscillatorInLibraryStore library);

    Data.Models.Store.OscillatorInLibraryStore ConvertToOscillatorLibraryStore(OscillatorInLibraryState library);

    Data.Models.Store.OscillationLibraryStore ConvertToOscillatorsLibraryStore(OscillationLibraryState library);
}
