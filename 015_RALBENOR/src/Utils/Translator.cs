/*
 * Builds translation dictionaries from the CommonStrings resources for the eight display names
 * listed in SupportedLanguages. Display names map to culture names through GetCultureName, and
 * LoadLanguageDictionary reads that culture's resource set against its parent's keys. The English
 * dictionary is loaded once, lazily, and shared by all instances. Every other language is reloaded
 * on each GetTranslation call and merged onto the English keys, so untranslated strings stay in
 * English.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using RALBENOR.ViewModels;

namespace RALBENOR.Utils;

public class Translator : ITranslator
{
    private readonly IEnumerable<string> _supportedLanguages =
    [
        "English",
        "中文 (Chinese)",
        "Français (French)",
        "Deutsch (German)",
        "日本語 (Japanese)",
        "Indonesia (Indonesian)",
        "Русский (Russian)",
        "Español (Spanish)"
    ];

    private static readonly Lazy<IReadOnlyDictionary<string, string>> EnglishDictionary
      = new(ReadEnglishTranslation);

    private static IReadOnlyDictionary<string, string> ReadEnglishTranslation()
    {
        return LoadLanguageDictionary("English");
    }

    private static ResourceManager CreateResourceManager()
    {
        return new ResourceManager("RALBENOR.Properties.CommonStrings", typeof(RalbenorBaseViewModel).Assembly);
    }

    /// <summary>
    /// Keys come from the parent culture's set, and each value comes from the culture's own set,
    /// falling back to the parent's value. If either set cannot be loaded, the result is empty.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadResourceSet(ResourceManager resourceManager, CultureInfo culture)
    {
        var parentResourceSet = resourceManager.GetResourceSet(culture.Parent, true, true);
        var resourceSet = resourceManager.GetResourceSet(culture, true, true);

        var output = new Dictionary<string, string>();
        if (parentResourceSet is not null && resourceSet is not null)
        {
            foreach (DictionaryEntry entry in parentResourceSet)
            {
                try
                {
                    var key = entry.Key.ToString();

                    // Null keys and keys already added are skipped, so the first entry for a key
                    // wins.
                    if (key is null || output.ContainsKey(key))
                    {
                        continue;
                    }

                    var translation = resourceSet.GetString(key) ?? entry.Value?.ToString();

                    // Entries whose final value is null or empty are left out, so lookups for them
                    // miss instead of returning blank text.
                    if (!string.IsNullOrEmpty(translation))
                    {
                        output.Add(key, translation);
                    }
                }
                catch (System.Exception ex)
                {
                    // A failing entry is logged and skipped, and the rest of the set is still
                    // read.
                    Serilog.Log.Error(ex.Message);
                }
            }
        }

        return output;
    }

    private static IReadOnlyDictionary<string, string> LoadLanguageDictionary(string language)
    {
        var resourceManager = CreateResourceManager();
        var culture = new CultureInfo(GetCultureName(language));

        return ReadResourceSet(resourceManager, culture);
    }

    public IReadOnlyDictionary<string, string> GetTranslation(string language)
    {
        var translatedBaseDictionary = EnglishDictionary.Value;

        if (language == "English")
        {
            return translatedBaseDictionary;
        }

        // The result always has exactly the English keys. A key the other language maps to
        // Speichern, where English has Save, yields Speichern; a key that language lacks yields
        // Save; keys found only in the other language are dropped.
        var baseEnglishTranslation = new Dictionary<string, string>();
        var nextDictionary = LoadLanguageDictionary(language);

        foreach (var keyPair in translatedBaseDictionary)
        {
            var key = keyPair.Key;
            if (!nextDictionary.ContainsKey(key))
            {
                baseEnglishTranslation.Add(key, keyPair.Value);
                continue;
            }

            var translatedValue = nextDictionary[key];
            baseEnglishTranslation.Add(key, translatedValue);
        }

        return baseEnglishTranslation;
    }

    /// <summary>
    /// Gets the culture name of the provided language
    /// </summary>
    /// <param name="language"> The language name</param>
    /// <returns>Culture Name</returns>
    public static string GetCultureName(string language)
    {
        // Matching is exact and case-sensitive, so any other spelling or casing of a listed name
        // falls through to the empty culture name below.
        switch (language)
        {
            case "Deutsch (German)":
                return "de";
            case "Русский (Russian)":
                return "ru";
            case "Indonesia (Indonesian)":
                return "id";
            case "Français (French)":
                return "fr";
            case "English":
                return "en";
            case "日本語 (Japanese)":
                return "ja";
            case "中文 (Chinese)":
                return "zh-Hans";
            case "Español (Spanish)":
                return "es";
        }

        return string.Empty;
    }

    public IEnumerable<string> SupportedLanguages => _supportedLanguages;
}
