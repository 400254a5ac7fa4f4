using Avalonia.Headless.XUnit;
using RALBENOR.Localization;
using RALBENOR.Mutations;
using RALBENOR.Utils;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The interface strings as the program's localization reads them from its CommonStrings resource.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class LocalizationTests
{
    [AvaloniaFact]
    public void MainWindowKeys_GiveTheirEnglishText_AndAnotherLanguageFallsBackToEnglish()
    {
        var main = ProgramServices.OpenMain();
        var localization = main.Localization;
        var previous = localization.SelectedLanguage;
        try
        {
            localization.SelectedLanguage = "English";
            // The main window's tab headers bind these keys.
            Assert.Equal("FX looks", main.LocalizationStrings["FxLooks"]);
            Assert.Equal("Programs", main.LocalizationStrings["Programs"]);
            Assert.Equal("FX looks", localization.FindLocalizedStringOrReturnTheKey("FxLooks"));
            Assert.Equal("Remote control", RemoteControlStrings.Title);
            var english = new Translator().GetTranslation("English");
            // The review rows' words are catalogued with their English text, which the resource gives.
            Assert.All(ReviewWords.Catalogue, entry => Assert.Equal(entry.Text, english[entry.Key]));

            // No German text ships: every key falls back to its English text.
            localization.SelectedLanguage = "Deutsch (German)";
            Assert.Equal("FX looks", main.LocalizationStrings["FxLooks"]);
            Assert.Equal(english.Count, main.LocalizationStrings.Count);
            Assert.Equal("de", Translator.GetCultureName("Deutsch (German)"));
        }
        finally
        {
            localization.SelectedLanguage = previous;
        }
    }
}
