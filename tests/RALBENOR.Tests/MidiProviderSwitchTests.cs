using Avalonia.Headless.XUnit;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>
/// The MIDI provider chosen on the preferences' settings page makes the main view model's MIDI
/// service anew.
/// </summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class MidiProviderSwitchTests
{
    [AvaloniaFact]
    public void Choosing_another_midi_provider_replaces_the_midi_service()
    {
        var main = ProgramServices.OpenMain();
        main.CompleteDeferredInitialization();
        var first = main.MidiService;
        Assert.NotNull(first);

        var settings = main.PreferencesViewModel.SettingsViewModel;
        var before = settings.SelectedMidiProvider;
        settings.SelectedMidiProvider = settings.MidiProviders.First(p => !Equals(p, before));
        try
        {
            Assert.NotNull(main.MidiService);
            Assert.NotSame(first, main.MidiService);
        }
        finally
        {
            settings.SelectedMidiProvider = before;
        }
    }
}
