/*
 * Declares an empty sealed class in the converters namespace.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace RALBENOR.Avalonia.Converters;

public sealed class ScreenPixelPositionConverter
{
}
