/*
 * A value keyed by a resource key that takes its translated text through SetTranslation.
 */
namespace RALBENOR.Data.Models;

public interface ILocalizedValue
{
    // Key example: DMX_VALUE_Default
    string ResourceKey { get; }
    void SetTranslation(string translation);
}
