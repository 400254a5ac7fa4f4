/*
 * Holds one family row for the save dialog. Family, label and icon are fixed at construction,
 * along with an automation id derived from the family. IsTicked raises change notifications, which
 * the dialog combines into Save enablement and the Position choice.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.Avalonia.Automation;
using ReactiveUI;

namespace RALBENOR.Dialogs;

/// <summary>One tickable property-family row in the save dialog.</summary>
public sealed class SavePaletteFamilyRow : ReactiveObject
{
    private bool _isTicked;

    public SavePaletteFamilyRow(AttributeCategory family, string label, string icon, bool isTicked)
    {
        Family = family;
        Label = label;
        Icon = icon;
        _isTicked = isTicked;
        AutomationId = AutomationIds.PaletteSaveFamily(family);
    }

    public AttributeCategory Family { get; }
    public string Label { get; }
    public string Icon { get; }

    /// <summary>Per-row automation id.</summary>
    public string AutomationId { get; }

    public bool IsTicked
    {
        get => _isTicked;
        set => this.RaiseAndSetIfChanged(ref _isTicked, value);
    }
}
