/*
 * Holds the active language's string table, lists the supported languages and builds localized
 * wrappers for enum values. The constructor reads the saved language, falling back to "English",
 * loads its table, then wires two subscriptions. A change to SelectedLanguage is written to the
 * settings and, when it differs from the saved value, loads a new table into Strings. Each later
 * Strings change re-translates every wrapper made by Localize that is still alive, using weak
 * references guarded by one lock.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Utils;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace RALBENOR.ViewModels;
#pragma warning disable MA0048 // File name must match type name

public sealed partial class LocalizationViewModel : ReactiveObject
    , ILocalizationViewModel
{
    #region fields

    private readonly CompositeDisposable _compositeDisposable;
    private readonly IAppSettings _appSettings;
    private readonly ITranslator _translator;

    [Reactive]
    private IReadOnlyDictionary<string, string> _strings = default!;

    [Reactive]
    private string _selectedLanguage = default!;

    private readonly ReadOnlyObservableCollection<string> _languages;
    /// <summary>
    /// Weak references, so tracking a wrapper does not keep it from being collected once its users
    /// drop it.
    /// </summary>
    private readonly List<WeakReference<ILocalizedValue>> _stringObjects = [];
    private readonly object _gate = new();

    #endregion fields

    #region ctor

    public LocalizationViewModel(IAppSettings appSettings)
    {
        Guard.IsNotNull(appSettings, nameof(appSettings));

        _translator = new Translator();
        _appSettings = appSettings;

        _compositeDisposable = [];
        var obs = new ObservableCollection<string>(Translator.SupportedLanguages);

        var localLanguage = AppSettings.SelectedLanguage;
        if (string.IsNullOrEmpty(localLanguage))
            localLanguage = "English";
        // Set before WireEvents, so the first emission of the language subscription matches the
        // saved setting and loads nothing again; an empty saved value becomes "English", which
        // differs and is written back.
        SelectedLanguage = localLanguage;
        _languages = new ReadOnlyObservableCollection<string>(obs);

        Strings = Translator.GetTranslation(SelectedLanguage);
        WireEvents();
    }
    #endregion ctor

    private CompositeDisposable Disposables => _compositeDisposable;

    /// <summary>
    /// The language subscription fires at once and may set Strings before the Strings subscription
    /// exists; Skip(1) then drops only the replay of the current table, so wrappers are not updated
    /// needlessly at startup.
    /// </summary>
    private void WireEvents()
    {
        // Keep app settings in sync with selected language
        this.WhenAnyValue(o => o.SelectedLanguage)
            .Subscribe(OnSelectedLanguageSettingChanged)
            .DisposeWith(Disposables);

        // Reapply localized strings to tracked Localized<T> instances on language change
        this.WhenAnyValue(o => o.Strings)
            .Skip(1)
            .Subscribe(OnStringsChanged)
            .DisposeWith(Disposables);
    }

    private IAppSettings AppSettings => _appSettings;
    private ITranslator Translator => _translator;


    public ReadOnlyObservableCollection<string> Languages => _languages;


    /// <summary>
    /// A missing key yields the key itself, so absent translations show the raw key rather than
    /// failing.
    /// </summary>
    public string FindLocalizedStringOrReturnTheKey(string key) => Strings.TryGetValue(key, out var v) ? v : key;


    public ReadOnlyObservableCollection<LocalizedValue<T>> LocalizeAllValues<T>(bool includeEnumTypeName = true) where T : Enum
    {
        var values = new ObservableCollection<LocalizedValue<T>>();
        foreach (T value in Enum.GetValues(typeof(T)))
        {
            var localizedValue = Localize(value, includeEnumTypeName);
            values.Add(localizedValue);
        }
        return new ReadOnlyObservableCollection<LocalizedValue<T>>(values);
    }


    public LocalizedValue<T> Localize<T>(T enumValue, bool includetypeName = true) where T : Enum
    {
        var type = typeof(T);
        // For a value Red of an enum named Color, the key is "ColorRed" with the type name and
        // "Red" without it.
        var key = !includetypeName ? $"" + enumValue : $"{type.Name}{enumValue}";
        var localized = FindLocalizedStringOrReturnTheKey(key);
        var obj = new LocalizedValue<T>(enumValue, localized, key);
        // Tracked so a later language switch rewrites this wrapper's text in place.
        TrackString(obj);
        return obj;
    }

    private void TrackString(ILocalizedValue localizedValue)
    {
        // Dead entries are pruned only when the count is a multiple of 512 at or above 512, such
        // as 512 or 1024, which bounds growth without scanning on every add.
        lock (_gate)
        {
            // Prune dead references
            if (_stringObjects.Count >= 512 && _stringObjects.Count % 512 == 0)
                _ = _stringObjects.RemoveAll(a => !a.TryGetTarget(out _));
            _stringObjects.Add(new WeakReference<ILocalizedValue>(localizedValue));
        }

    }

    // Reapply translations to all tracked localized values
    private void UpdateLocalizedStrings()
    {
        lock (_gate)
        {
            // Dead entries are dropped first so the loop below mostly touches live wrappers.
            _ = _stringObjects.RemoveAll(a => !a.TryGetTarget(out _));
            foreach (var weakRef in _stringObjects)
            {
                if (weakRef.TryGetTarget(out var obj))
                {
                    // Wrappers without a resource key keep their current text.
                    if (obj.ResourceKey is { } key)
                    {
                        obj.SetTranslation(FindLocalizedStringOrReturnTheKey(key));

                    }
                }
            }

        }
    }

    private void OnSelectedLanguageSettingChanged(string value)
    {
        // Ordinal comparison against the saved value means re-selecting the current language
        // neither writes settings nor reloads the table.
        if (string.CompareOrdinal(AppSettings.SelectedLanguage, value) != 0)
        {
            AppSettings.SelectedLanguage = value;


            var strings = Translator.GetTranslation(value);
            Strings = strings;
        }
    }


    private void OnStringsChanged(IReadOnlyDictionary<string, string> newStrings)
    {
        // The new table is read back through the Strings property rather than from the argument.
        UpdateLocalizedStrings();
    }

}
#pragma warning restore MA0048 // File name must match type name
