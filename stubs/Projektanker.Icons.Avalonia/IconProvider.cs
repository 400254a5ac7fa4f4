// Stand-in for Projektanker.Icons.Avalonia.IconProvider / IIconProvider (package
// Projektanker.Icons.Avalonia, not served here): the registry that maps an icon value such as
// "fa-solid fa-trash" to an SVG path through the provider whose prefix the value starts with.
namespace Projektanker.Icons.Avalonia;

public interface IIconProvider
{
    /// <summary>Value prefix this provider answers for (e.g. "fa").</summary>
    string Prefix { get; }

    /// <summary>SVG path data of the icon, or null when the provider has no glyph for it.</summary>
    string? GetIconPath(string value);
}

public sealed class IconProvider
{
    private readonly List<IIconProvider> _providers = new();

    public static IconProvider Current { get; } = new();

    public IconProvider Register<TIconProvider>() where TIconProvider : IIconProvider, new()
    {
        lock (_providers)
        {
            if (!_providers.Any(p => p is TIconProvider))
            {
                _providers.Add(new TIconProvider());
            }
        }

        return this;
    }

    public string? GetIconPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        lock (_providers)
        {
            var provider = _providers.FirstOrDefault(p => value.StartsWith(p.Prefix, StringComparison.Ordinal));
            return provider?.GetIconPath(value);
        }
    }
}
