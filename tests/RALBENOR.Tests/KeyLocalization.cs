/*
 * Gives tests a localization that returns every key unchanged, so views and view models show their
 * keys as text. It has no languages or strings, its PropertyChanged never fires, and the members
 * that localize enums throw NotSupportedException.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using RALBENOR.Data.Models;
using RALBENOR.ViewModels;

namespace RALBENOR.Tests;

/// <summary>Hands back the key, as the program's localization does for a key it has no text for.</summary>
internal sealed class KeyLocalization : ILocalizationViewModel
{
    /// <summary>
    /// The empty add and remove accessors drop subscribers, so nothing is ever notified.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }
    public ReadOnlyObservableCollection<string> Languages { get; } = new(new ObservableCollection<string>());
    public string SelectedLanguage { get; set; } = "";
    public IReadOnlyDictionary<string, string> Strings { get; } = new Dictionary<string, string>();
    public string FindLocalizedStringOrReturnTheKey(string key) => key;
    public LocalizedValue<T> Localize<T>(T enumValue, bool includeTypeName = true) where T : Enum => throw new NotSupportedException();
    public ReadOnlyObservableCollection<LocalizedValue<T>> LocalizeAllValues<T>(bool includeEnumTypeName = true) where T : Enum => throw new NotSupportedException();
}
