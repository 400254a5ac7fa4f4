/*
 * Exposes the localization view model, a key-to-string table and a method that looks up localized
 * strings by key.
 */
namespace RALBENOR.ViewModels
{
    using System.Collections.Generic;

    public interface ILocalizableViewModel
    {
        ILocalizationViewModel Localization { get; }

        IReadOnlyDictionary<string, string> LocalizationStrings { get; }

        public string FindLocalizedStringOrReturnTheKey(string key);
    }
}
