/*
 * Opens the save-palette dialog with its markup over a view model holding one ticked Colour
 * family. It types a name into the dialog's text box and presses OK through its automation peer,
 * then checks the view model's Result and that the window has closed.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>Dialog windows opened with their markup, worked through their own buttons.</summary>
public class DialogsTests
{
    private static T Find<T>(Window window, string automationId) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == automationId);

    private static void Press(Control button) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();

    [AvaloniaFact]
    public void Save_palette_window_saves_the_typed_name_through_its_ok_button_and_closes()
    {
        // The labels the dialog shows, given by key.
        var strings = new Dictionary<string, string> { ["PaletteSaveTitle"] = "Save palette", ["PaletteSaveFamilies"] = "Families", ["Cancel"] = "Cancel", ["Save"] = "Save" };
        var vm = new SavePaletteDialogViewModel(new PaletteDraft(new[] { new PaletteDraftFamily(AttributeCategory.Colour, true) }, false), "Warm", strings);
        var window = new SavePaletteDialog(vm);
        window.Show();

        // "Cool" replaces the initial "Warm", so Result can only show it if the text box is bound
        // to the name.
        Find<RALBENOR.Avalonia.Views.Controls.RalbenorTextBox>(window, "PaletteSave.Name").Text = "Cool";
        Press(Find<RalbenorButton>(window, "PaletteSave.Ok"));

        // Result holds the typed name and the one ticked family, and the window is closed.
        Assert.Equal("Cool", vm.Result.Name);
        Assert.Equal(new[] { AttributeCategory.Colour }, vm.Result.Families);
        Assert.False(window.IsVisible);
    }
}
