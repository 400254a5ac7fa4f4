/*
 * Supplies a binding converter that upper-cases text using the invariant culture and turns null
 * into an empty string.
 */
using Avalonia.Data.Converters;

namespace RALBENOR.Dialogs
{
    public static class AudioClockStateConverters
    {
        public static readonly FuncValueConverter<string, string> ToUpper =
            new(v => v?.ToUpperInvariant() ?? string.Empty);
    }
}
