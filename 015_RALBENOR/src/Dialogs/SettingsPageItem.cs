using System;
using Avalonia.Layout;
using ReactiveUI;

namespace RALBENOR.Dialogs;

/// <summary>
/// Base class for settings-page entries. Carries the icon/i18n metadata (TabIndex, Icon,
/// NameKey, DescriptionKey), the localized DisplayName/Description values the view renders,
/// and the per-page display flags (ShowHeader, IsBottomSection, ContentMaxWidth) used to lay
/// out the section.
/// </summary>
public class SettingsPageItem : ReactiveObject
{
    private readonly int _tabIndex;
    private readonly string _icon = string.Empty;
    private readonly string _nameKey = string.Empty;
    /// <summary>
    /// Unlike the other metadata this key is settable after construction, so the description can
    /// change at run time.
    /// </summary>
    private string _descriptionKey = string.Empty;
    private string _displayName = string.Empty;
    private string _description = string.Empty;
    private readonly string[] _searchKeywords = [];
    private readonly double? _contentMaxWidth;
    private readonly bool _showHeader = true;
    private readonly bool _isBottomSection;
    private bool _isVisible = true;
    private Func<string, string>? _translate;

    public int TabIndex
    {
        get => _tabIndex;
        init => _tabIndex = value;
    }

    public string Icon
    {
        get => _icon;
        init => _icon = value;
    }

    public string NameKey
    {
        get => _nameKey;
        init => _nameKey = value;
    }

    public string DescriptionKey
    {
        get => _descriptionKey;
        set
        {
            // Before Localize runs, only the key is stored; Description stays stale until Localize
            // translates it.
            _descriptionKey = value;
            if (_translate != null)
                Description = _translate(value);
        }
    }

    public string DisplayName
    {
        get => _displayName;
        private set => this.RaiseAndSetIfChanged(ref _displayName, value);
    }

    public string Description
    {
        get => _description;
        private set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    /// <summary>
    /// Sets the translator used by <see cref="DescriptionKey"/> and the initial
    /// display values.
    /// </summary>
    public void Localize(Func<string, string> translate)
    {
        _translate = translate;
        // Name and description are set through the notifying setters, so calling this again with a
        // new translator refreshes the view.
        DisplayName = translate(NameKey);
        Description = translate(_descriptionKey);
    }

    /// <summary>
    /// Non-localized extra terms a page adds to the search haystack beyond its
    /// localized name and description. Empty for pages that need none.
    /// </summary>
    public string[] SearchKeywords
    {
        get => _searchKeywords;
        init => _searchKeywords = value;
    }

    /// <summary>
    /// Maximum width of the page's main content column. Null means the content
    /// fills the full available width.
    /// </summary>
    public double? ContentMaxWidth
    {
        get => _contentMaxWidth;
        init => _contentMaxWidth = value;
    }

    /// <summary>
    /// Whether the page host draws the shared header (icon + name + description).
    /// </summary>
    public bool ShowHeader
    {
        get => _showHeader;
        init => _showHeader = value;
    }

    /// <summary>
    /// Whether the tab sits in the bottom section of the left rail rather than
    /// with the regular tabs.
    /// </summary>
    public bool IsBottomSection
    {
        get => _isBottomSection;
        init => _isBottomSection = value;
    }

    /// <summary>Content width to apply; NaN when no maximum is set.</summary>
    public double EffectiveContentWidth => ContentMaxWidth ?? double.NaN;

    /// <summary>Centers width-limited content, otherwise stretches it.</summary>
    public HorizontalAlignment ContentHorizontalAlignment
        => ContentMaxWidth.HasValue ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;

    /// <summary>
    /// Whether the page is shown.
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            this.RaiseAndSetIfChanged(ref _isVisible, value);
            // The derived flag depends on this field, so it is raised alongside it.
            this.RaisePropertyChanged(nameof(IsVisibleInList));
        }
    }

    /// <summary>
    /// True when the page is visible and not part of the bottom section.
    /// </summary>
    public bool IsVisibleInList => _isVisible && !_isBottomSection;
}
