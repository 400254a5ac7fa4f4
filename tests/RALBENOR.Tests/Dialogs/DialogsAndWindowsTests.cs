/*
 * Drives the program's EULA window, page-intro overlay and save-palette dialog, both in a headless
 * Avalonia run and through the dialog's view model alone. The window tests show a window, press
 * its named buttons through automation peers with Click and Press, then read the answer and
 * whether the window is still visible. The overlay tests host the overlay in a window whose
 * content is a Grid. The palette tests build the view model with SavePalette and watch its
 * commands, its CloseRequested event and its Result. Tests marked AvaloniaFact need the headless
 * UI thread, while the Fact tests touch only the view model.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Concurrency;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Data.Models;
using RALBENOR.PageIntros;
using RALBENOR.ViewModels;
using RALBENOR.Windows;
using Xunit;

namespace RALBENOR.Tests.Dialogs;

public class DialogsAndWindowsTests
{
    /// <summary>Presses the program's button the way assistive tools do (its automation peer).</summary>
    private static void Press(Control button) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();

    /// <summary>
    /// Finds the button by its name in the window's name scope and hands it to Press, so the
    /// window's own click handling runs.
    /// </summary>
    private static void Click(Window window, string name) => Press(window.FindControl<RalbenorButton>(name)!);

    [AvaloniaFact]
    public void Eula_accept_and_decline_give_the_result_and_close()
    {
        var accepted = new EulaWindow();
        // The window is shown first so that closing it can be seen when IsVisible turns false.
        accepted.Show();
        Click(accepted, "AcceptButton");
        Assert.True(accepted.Accepted);
        Assert.False(accepted.IsVisible);

        // A fresh window is used because the first one is already closed.
        var declined = new EulaWindow();
        declined.Show();
        Click(declined, "DeclineButton");
        Assert.False(declined.Accepted);
        Assert.False(declined.IsVisible);
    }

    [AvaloniaFact]
    public void Eula_escape_counts_as_declined()
    {
        var window = new EulaWindow();
        window.Show();
        // Escape is sent as a real key press through the headless input, so the window's key
        // handling decides the outcome without any button.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(window.Accepted);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public void Page_intro_shows_over_a_panel_and_is_dismissed_once_by_its_button()
    {
        var window = new Window { Content = new Grid() };
        window.Show();
        // The immediate scheduler runs any scheduled step at once on the calling thread, so the
        // overlay can be checked right after each call.
        var overlay = PageIntroOverlay.Show(window, PageIntroRegistry.All[0], new KeyLocalization(), ImmediateScheduler.Instance, reduceMotion: true);
        Assert.NotNull(overlay);
        Assert.Contains(overlay, ((Grid)window.Content!).Children);

        var dismissed = 0;
        overlay!.Dismissed += (_, _) => dismissed++;
        var button = overlay.FindControl<RalbenorButton>("GotItButton")!;
        // The button is pressed twice, but Dismissed counts only 1, so a second press raises
        // nothing more; afterwards the Grid is empty.
        Press(button);
        Press(button);
        Assert.Equal(1, dismissed);
        Assert.Empty(((Grid)window.Content!).Children);
    }

    [AvaloniaFact]
    public void Page_intro_needs_a_panel_to_host_it()
    {
        var window = new Window { Content = new TextBlock() };
        // With a TextBlock as its content the window has no panel to add the overlay to, so Show
        // answers null; the window is never shown here.
        Assert.Null(PageIntroOverlay.Show(window, PageIntroRegistry.All[0], new KeyLocalization(), ImmediateScheduler.Instance, reduceMotion: true));
    }

    private static SavePaletteDialogViewModel SavePalette(bool canSaveSpot, params PaletteDraftFamily[] families) =>
        new(new PaletteDraft(families, canSaveSpot), "  Warm  ", new Dictionary<string, string>());

    [Fact]
    public void Save_palette_answers_the_trimmed_name_ticked_families_and_position_choice()
    {
        // Colour and Position are ticked and Beam is not, so Result.Families is expected to hold
        // only the first two, in that order.
        var vm = SavePalette(true, new(AttributeCategory.Colour, true), new(AttributeCategory.Position, true), new(AttributeCategory.Beam, false));
        var closed = 0;
        vm.CloseRequested += (_, _) => closed++;
        Assert.True(vm.ShowsPositionChoice);
        vm.PositionAsEachFixture = true;

        // ReactiveCommand.Execute runs only when it is subscribed, so Subscribe is what performs
        // the save.
        vm.SaveCommand.Execute().Subscribe();

        Assert.Equal(1, closed);
        Assert.Equal("Warm", vm.Result.Name);
        Assert.Equal(new[] { AttributeCategory.Colour, AttributeCategory.Position }, vm.Result.Families);
        Assert.Equal(PalettePositionAs.EachFixture, vm.Result.PositionAs);
    }

    [Fact]
    public void Save_palette_needs_a_name_and_a_family_and_cancel_answers_nothing()
    {
        // With canSaveSpot false and its only family unticked, the position choice is hidden and
        // saving is not allowed.
        var vm = SavePalette(false, new PaletteDraftFamily(AttributeCategory.Position, false));
        bool? canSave = null;
        // CanExecute gives its current value when subscribed, so canSave is set straight away and
        // then follows every later change.
        vm.SaveCommand.CanExecute.Subscribe(v => canSave = v);
        Assert.False(canSave);
        Assert.False(vm.ShowsPositionChoice);
        // Once a family is ticked and the name is "Warm", saving is allowed; a name that is blank
        // after trimming turns it off again.
        vm.Families[0].IsTicked = true;
        Assert.True(canSave);
        vm.Name = " ";
        Assert.False(canSave);

        // Cancel closes without an answer, so Result stays null.
        vm.CancelCommand.Execute().Subscribe();
        Assert.Null(vm.Result);
    }
}
