using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Linq;
using RALBENOR.Data;

namespace RALBENOR.Pages.Controls;

/// <summary>
/// FixtureBrowser: a panel for browsing the fixture library.
/// Shows a search box and a list of library nodes.
/// </summary>
public partial class FixtureBrowserPanel : UserControl
{
    // Feedback opens the user's default mail client pre-filled.
    private const string FeedbackMailtoUrl = "mailto:support@vendor.example?subject=RALBENOR%20fixture%20request";

    // Stop PointerPressed at the SearchTextBox from bubbling up to the ListBox above it.
    private void SearchTextBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking the event handled keeps clicks on the search box from reaching parent handlers.
        e.Handled = true;
    }

    // A group header is no fixture: stop its press from bubbling up and selecting the header's
    // list entry.
    private void OnGroupHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Async void because it is an event handler; a launch failure is not caught here.
    /// </summary>
    private async void VendorRequestLink_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // GetTopLevel returns null while the panel is detached from a visual tree, so the mail
        // client only opens once the panel is shown.
        if (topLevel != null)
            await topLevel.Launcher.LaunchUriAsync(new Uri(FeedbackMailtoUrl));
    }
}
