/*
 * Classifies a fader as matching only when its settings' type and name both equal the configured
 * values, each compared after invariant lowercasing.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

public sealed class FaderByTypeAndNameClassificator : IFaderClassificator
{
    private readonly string type;
    private readonly string name;

    public FaderByTypeAndNameClassificator(string type, string name)
    {
        Guard.IsNotNullOrEmpty(type, nameof(type));

        this.type = type.ToLowerInvariant();
        this.name = name.ToLowerInvariant();

        Guard.IsNotNullOrEmpty(name, nameof(name));
    }

    public bool BelongsToThisClass(IFaderViewModel fader)
    {
        // A null fader, settings, name or type gives null here, which never equals the stored
        // non-empty strings, so such faders never match.
        string? fadersName = fader?.Settings?.Name?.ToLowerInvariant();
        string? faderType = fader?.Settings?.Type?.ToLowerInvariant();

        bool areNamesEqual = string.Equals(fadersName, name);
        bool areTypesEqual = string.Equals(faderType, type);

        return areTypesEqual && areNamesEqual;
    }
}
