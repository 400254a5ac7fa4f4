/*
 * Runs the edit-mode exit prompt end to end in a headless Avalonia run. A presenter asks through a
 * DialogService that is attached to a shown main window, and the dialog lists one attribute
 * change, ticked to keep. Pressing a button then completes the pending task with a decision. Each
 * theory row gives the button's automation id, the expected action and how many changes come back
 * to keep.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Mutations;
using RALBENOR.Services;
using Xunit;

namespace RALBENOR.Tests.Dialogs;

/// <summary>The edit-mode exit prompt, shown through the dialog service and answered with its buttons.</summary>
public class EditModeExitDialogTests
{
    /// <summary>
    /// These are static, so the change built in the test and the ChangeSelection asserted
    /// afterwards carry the same ids.
    /// </summary>
    private static readonly Guid Program = Guid.NewGuid();
    private static readonly Guid Fixture = Guid.NewGuid();

    /// <summary>
    /// First throws when no descendant has the id, so a missing control fails the test right at the
    /// lookup.
    /// </summary>
    private static T Find<T>(Window window, string automationId) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == automationId);

    private static void Press(Control button) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();

    [AvaloniaTheory]
    [InlineData("ExitDialog.Save", ExitAction.Save, 1)]
    [InlineData("ExitDialog.Discard", ExitAction.Discard, 0)]
    [InlineData("ExitDialog.Stay", ExitAction.Stay, 0)]
    public async Task Presenter_returns_the_choice_of_the_button_pressed(string button, ExitAction action, int kept)
    {
        // The window reads two of the program's brushes as static resources, which App.xaml gives.
        foreach (var brush in new[] { "Surface.Primary.Brush", "Text.Primary.Brush" })
            if (!Application.Current!.Resources.ContainsKey(brush))
                Application.Current.Resources[brush] = Brushes.Gray;

        var main = new Window();
        main.Show();
        var dialogs = new DialogService();
        // The service needs a main window before it can place a dialog in front of it.
        dialogs.OnMainWindowReady(main);
        var presenter = new AvaloniaExitConfirmationPresenter(dialogs, new KeyLocalization());
        var key = new AttributeKey(Fixture, AttributeKind.Intensity);
        var review = new EditChangeReview(new[] { new AttributeChange(Program, "Song 1", Fixture, "Par 1", key, "Dimmer", AttributeFamily.Intensity, "0%", "80%") });

        // This is not awaited yet: the task stays pending until a button answers it.
        var asking = presenter.RequestExitDecisionAsync(review);
        // Runs the queued UI work so that the dialog opens and becomes ForegroundWindow.
        Dispatcher.UIThread.RunJobs();
        var dialog = Assert.IsType<EditModeExitDialog>(dialogs.ForegroundWindow);
        // The one change is listed, ticked to keep.
        Assert.True(Find<RalbenorCheckBox>(dialog, "ExitDialog.Row.Keep").IsChecked);
        Press(Find<RalbenorButton>(dialog, button));
        var decision = await asking;

        Assert.Equal(action, decision.Action);
        // Only Save hands back the ticked change; Discard and Stay return none, as the kept column
        // shows.
        Assert.Equal(kept, decision.ChangesToKeep.Count);
        if (kept > 0)
            Assert.Contains(new ChangeSelection(Program, key), decision.ChangesToKeep);
        Assert.False(dialog.IsVisible);
    }
}
