/*
 * Finds a long name for a fixture record that lacks one by checking three tables in a fixed order:
 * exact entries first, then name prefixes that yield a series name, then name prefixes that yield
 * an amplifier name. The first match in table order returns, so an earlier entry shadows a later
 * one, and a record that matches nothing gets null. Manufacturer and name comparisons ignore case
 * throughout.
 */
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// Long names that some fixture libraries leave out. They are matched by library id,
/// or by manufacturer and short name, and after that by manufacturer and name prefix.
/// </summary>
public static class BuiltInLongNames
{
    /// <summary>
    /// Each row gives a long name outright. A row matches on its library id alone, or on
    /// manufacturer plus short name together.
    /// </summary>
    private static readonly (Guid Id, string Moniker, string Short, string Long)[] Ids =
    [
        (new("c1a76ffd-b011-4998-8e4d-6d8bb72d5132"), "JB Lighting", "Punisher", "Punisher Strike"),
        (new("37f00f55-05a8-4eb7-9e7f-d60d0e2cf1c1"), "Robe", "Pointe", "Robin 600 LEDWash"),
        (new("1162b866-a216-4277-abbd-ba8cee8245dd"), "Robe", "MiniMe", "Robin MiniMe LEDWash"),
        (new("3bed6c78-db8e-4151-9f45-93f40ec1dc08"), "Robe", "BMFL", "Robin BMFL LED Blade"),
        (new("a8dfc854-d0fe-4d81-a243-4d4cf13cce25"), "Elation", "Affix", "Affix 200M"),
        (new("bc4b78d1-8129-447e-9dbe-8d1c5681e0d6"), "Elation", "Alor Xl", "Alor Xl"),
        (new("4da4fa5e-5de0-4821-aadd-4adaf633669e"), "Elation", "Artemis D9", "Artemis D9"),
        (new("e459d270-77ba-45c7-b18a-762b2cae1aec"), "Elation", "Artemis D15", "Artemis D15"),
        (new("f9aff3ba-f082-46ef-a54f-b1032296863d"), "Elation", "Artemis D18", "Artemis D18"),
        (new("568254be-bc23-40b4-839c-b3e108e2ca61"), "Elation", "Artemis D17 PAR", "Artemis D17 PAR"),
        (new("8736868d-9578-40d1-a0d6-3e4dbcd05778"), "Elation", "Atom Quattro", "Atom Quattro"),
        (new("d29c033f-6f09-49a1-b65c-5bf8a1f408b7"), "Elation", "Fuze KCOB5", "Fuze KCOB5"),
        (new("c60c963c-61a0-48c3-a807-42c627dcab31"), "Elation", "KLPAR1", "KLPAR1"),
        (new("b24feaca-c2fe-4ed8-8f32-d90b83fd6d7d"), "Elation", "KLPAR2X", "KLPAR2X"),
        (new("dc58f18b-435a-49a5-9fed-1477c1cdd0ec"), "Elation", "KLWashLED", "KLWashLED"),
        (new("61c57caf-0491-43ee-8ae6-027949d94bb7"), "Elation", "SixPar300 IP", "SIX PAR-300 IP"),
        (new("3cfd3e67-3427-47c4-ac77-f1e1eb12e802"), "Elation", "SixPar300 FC", "SIX PAR-300 FC"),
        (new("ef96d960-6640-44be-ab68-6ebb3b43bd6f"), "Elation", "SixPar300 R", "SIX PAR-300 R"),
        (new("8dd80040-906a-490b-bcfd-998565b51654"), "Elation", "Center-V", "The Center-V"),
        (new("8226928f-a6a7-4172-bec7-57a0c3ef3a0a"), "Elation", "Threat Wash 18", "Threat Wash 18"),
    ];

    /// <summary>
    /// A prefix match appends "Series" to the full name, separated from it by a single space.
    /// </summary>
    private static readonly (string Manufacturer, string Prefix)[] Prefixes =
    [
        ("GLP", "BMFL "),
        ("GLP", "impression x4"),
        ("MDG", "Myconos "),
        ("PR Lighting", "MW ")
    ];

    /// <summary>
    /// These rows match the same way as the series prefixes, but the name they build ends in "
    /// Loudspeaker Amplifier" instead.
    /// </summary>
    private static readonly (string Manufacturer, string Prefix)[] AmplifierPrefixes =
    [
        ("Electro-Voice", "EV "),
        ("ATC", "ATC "),
        ("L-Acoustics", "LA_"),
        ("Turbosound", "Turbosound ")
    ];

    public static string? Of(FixtureRecord fixture)
    {
        // Because && binds tighter than ||, the id test stands on its own: a matching DatabaseId
        // wins even when manufacturer and name differ. Otherwise both of the other fields must
        // match.
        foreach (var (id, moniker, shortName, longName) in Ids)
            if (fixture.DatabaseId == id || string.Equals(fixture.Manufacturer, moniker, StringComparison.OrdinalIgnoreCase) && string.Equals(fixture.Name, shortName, StringComparison.OrdinalIgnoreCase))
                return longName;
        // Reached only when no exact row matched. The record's own Name is kept as written, so for
        // a listed prefix "abc ", the name "ABC 1" becomes "ABC 1 Series". A null Name never
        // matches.
        foreach (var (manufacturer, prefix) in Prefixes)
            if (string.Equals(fixture.Manufacturer, manufacturer, StringComparison.OrdinalIgnoreCase) && fixture.Name is { } name && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return $"{name} Series";
        foreach (var (manufacturer, prefix) in AmplifierPrefixes)
            if (string.Equals(fixture.Manufacturer, manufacturer, StringComparison.OrdinalIgnoreCase) && fixture.Name is { } name && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return name + " Loudspeaker Amplifier";
        // A null Manufacturer never equals a listed manufacturer, so such a record always ends
        // here unless its DatabaseId matched.
        return null;
    }
}
