/*
 * Decides whether a fader carries one configured name, comparing both sides after lowering them
 * with the invariant culture.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

public sealed class FaderByNameClassificator : IFaderClassificator
{
    private readonly string name;

    public FaderByNameClassificator(string name)
    {
        Guard.IsNotNull(name, nameof(name));
        this.name = name.ToLowerInvariant();
    }

    public bool BelongsToThisClass(IFaderViewModel fader)
    {
        // A null fader, settings or name gives null here, which never equals the stored non-null
        // name.
        string? fadersName = fader?.Settings?.Name?.ToLowerInvariant();

        return string.Equals(fadersName, name);
    }
}
