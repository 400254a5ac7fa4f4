/*
 * Localization source that views bind to: it lists the available languages, takes the selected
 * one, and exposes the string table. It also turns enum values into LocalizedValue entries, one at
 * a time or all values of a type, and raises property changes for binding.
 */
using RALBENOR.Data.Models;
using RALBENOR.ViewModels.Show;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RALBENOR.ViewModels;

public interface ILocalizationViewModel : INotifyPropertyChanged
{
    ReadOnlyObservableCollection<string> Languages { get; }

    string SelectedLanguage { get; set; }

    IReadOnlyDictionary<string, string> Strings { get; }

    string FindLocalizedStringOrReturnTheKey(string key);

    LocalizedValue<T> Localize<T>(T enumValue, bool includeTypeName = true) where T : Enum;

    ReadOnlyObservableCollection<LocalizedValue<T>> LocalizeAllValues<T>(bool includeEnumTypeName = true) where T : Enum;
}
