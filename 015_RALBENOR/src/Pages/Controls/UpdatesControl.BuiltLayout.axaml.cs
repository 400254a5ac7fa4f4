/*
 * Builds the Updates page UI in code. It has a rounded header with a background image, version and
 * status badges and a download progress bar, then a row of action buttons with a channel picker,
 * an auto-download toggle, and a release-notes list. Nearly all text, visibility and values are
 * bindings by path against the control's DataContext, so which parts show is decided by the bound
 * flags. Theme colours and the UI font come from dynamic resources. A local NameScope collects the
 * named history list and is attached and completed only after every child exists. Template
 * building is handed to BuildChromelessToggleTemplate, BuildChannelItem and
 * BuildVersionHistoryItem.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using AvaloniaProgressRing;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Models;

namespace RALBENOR.Pages.Controls;

public partial class UpdatesControl : UserControl
{
    private void BuildLayout()
    {
        // The scope is filled while the tree is built and attached to the control only at the end,
        // so registrations made in between have a place to go before the control is reachable by
        // name.
        var nameScope = new NameScope();

        // A DynamicResourceExtension binding looks the key up in the resource tree and re-applies
        // the value whenever that resource changes, so brushes and the font follow resource swaps
        // without rebuilding the layout.
        void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
            target.Bind(property, new DynamicResourceExtension(key));

        // Every text block made here shares the "UiFont" family. Callers then set foreground,
        // alignment and bindings on the returned block themselves.
        TextBlock CreateText(double fontSize)
        {
            var text = new TextBlock { FontSize = fontSize };
            BindResource(text, TextBlock.FontFamilyProperty, "UiFont");
            return text;
        }

        // The selector matches only ToggleButtons that carry the "chromeless" class. Because the
        // style goes into this control's own Styles, it reaches only this control and its
        // descendants. The ARGB value has a zero alpha byte, so the background is fully
        // transparent.
        var chromeless = new Style(x => x.OfType<ToggleButton>().Class("chromeless"));
        chromeless.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        chromeless.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        chromeless.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        chromeless.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        chromeless.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<ToggleButton>((button, scope) => BuildChromelessToggleTemplate(button, scope))));
        Styles.Add(chromeless);

        var root = new StackPanel
        {
            Margin = new Thickness(24, 0, 24, 24),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Orientation = Orientation.Vertical,
            Spacing = 24
        };
        // Setting Content before the children are added is fine, since the children go into the
        // panel, which is already in place.
        Content = root;

        // Header with background image, version info and download progress
        var header = new Border
        {
            ClipToBounds = true,
            CornerRadius = new CornerRadius(10),
            MinHeight = 123
        };
        // ClipToBounds with the 10px CornerRadius trims the stretched background image to rounded
        // corners. MinHeight keeps the header at least 123 tall whichever overlay child is
        // visible.
        root.Children.Add(header);

        // A Panel lays all its children in the same area on top of each other. The image sits
        // underneath, and the version info and progress bar draw over it, told apart only by their
        // visibility bindings.
        var headerPanel = new Panel();
        header.Child = headerPanel;

        // The asset is opened and decoded at once while the layout is built, so a missing asset
        // makes AssetLoader.Open throw and BuildLayout fails.
        headerPanel.Children.Add(new Image
        {
            Opacity = 1,
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://RALBENOR/Assets/updates_bg.png"))),
            Stretch = Stretch.Fill
        });

        var versionInfo = new StackPanel
        {
            Margin = new Thickness(0, 28, 0, 28),
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 4
        };
        // The "!" prefix negates the bound bool. It pairs with the progress bar's IsDownloading
        // binding so the header shows the version info or the progress bar, never both.
        versionInfo.Bind(Visual.IsVisibleProperty, new Binding("!IsDownloading"));
        headerPanel.Children.Add(versionInfo);

        var runningText = CreateText(14);
        runningText.HorizontalAlignment = HorizontalAlignment.Center;
        BindResource(runningText, TextBlock.ForegroundProperty, "Text.Secondary.Brush");
        // FallbackValue is used when the path cannot be resolved, for example before a DataContext
        // with a Loc object is set.
        runningText.Bind(TextBlock.TextProperty, new Binding("Loc.CurrentlyRunning") { FallbackValue = "You are currently running" });
        versionInfo.Children.Add(runningText);

        var versionText = CreateText(18);
        versionText.HorizontalAlignment = HorizontalAlignment.Center;
        versionText.FontWeight = FontWeight.Medium;
        BindResource(versionText, TextBlock.ForegroundProperty, "Text.Primary.Brush");
        // StringFormat prefixes the bound value, so a CurrentVersion of 1.2.3 is shown as "RALBENOR
        // 1.2.3".
        var versionBinding = new MultiBinding { StringFormat = "RALBENOR {0}" };
        // The MultiBinding carries a single child binding, so {0} is always CurrentVersion.
        versionBinding.Bindings.Add(new Binding("CurrentVersion"));
        versionText.Bind(TextBlock.TextProperty, versionBinding);
        versionInfo.Children.Add(versionText);

        var upToDateBadge = new Border
        {
            Margin = new Thickness(0, 2, 0, 0),
            Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(50),
            Background = new SolidColorBrush(Color.FromUInt32(0xFF2B8F4Fu))
        };
        // The green is reused for completeText in the action row.
        upToDateBadge.Bind(Visual.IsVisibleProperty, new Binding("IsUpToDate"));
        var upToDateText = CreateText(10);
        upToDateText.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu);
        upToDateText.Bind(TextBlock.TextProperty, new Binding("Loc.UpToDate") { FallbackValue = "Up to date" });
        upToDateBadge.Child = upToDateText;
        versionInfo.Children.Add(upToDateBadge);

        var checkingPanel = new StackPanel
        {
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        // The panel's visibility and the ring's IsActive both follow IsChecking, so the ring only
        // spins while it can be seen.
        checkingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsChecking"));
        versionInfo.Children.Add(checkingPanel);

        var checkingRing = new ProgressRing { Width = 14, Height = 14 };
        BindResource(checkingRing, TemplatedControl.ForegroundProperty, "Accent.Primary.Brush");
        checkingRing.Bind(ProgressRing.IsActiveProperty, new Binding("IsChecking"));
        checkingPanel.Children.Add(checkingRing);

        var checkingText = CreateText(10);
        checkingText.VerticalAlignment = VerticalAlignment.Center;
        BindResource(checkingText, TextBlock.ForegroundProperty, "Text.Secondary.Brush");
        // StatusMessage is also shown by errorText under HasError. If IsChecking and HasError are
        // both true, the same message appears twice.
        checkingText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        checkingPanel.Children.Add(checkingText);

        var pendingBadge = new Border
        {
            Margin = new Thickness(0, 2, 0, 0),
            Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(50),
            Background = new SolidColorBrush(Color.FromUInt32(0xFFB8861Cu))
        };
        pendingBadge.Bind(Visual.IsVisibleProperty, new Binding("IsReadyToRestart"));
        var pendingText = CreateText(10);
        pendingText.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu);
        pendingText.Bind(TextBlock.TextProperty, new Binding("PendingVersionText"));
        pendingBadge.Child = pendingText;
        versionInfo.Children.Add(pendingBadge);

        var errorText = CreateText(10);
        errorText.Margin = new Thickness(0, 2, 0, 0);
        errorText.HorizontalAlignment = HorizontalAlignment.Center;
        errorText.Foreground = new ImmutableSolidColorBrush(0xFFE05252u);
        errorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        errorText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        errorText.TextWrapping = TextWrapping.Wrap;
        versionInfo.Children.Add(errorText);

        // Fixed at 400 wide and centred over the header image, it replaces the version info while
        // IsDownloading is true.
        var downloadProgress = new RalbenorProgressBar
        {
            Width = 400,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 10
        };
        downloadProgress.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));
        downloadProgress.Bind(RalbenorProgressBar.PercentageProperty, new Binding("DownloadProgress"));
        downloadProgress.Bind(RalbenorProgressBar.StatusTextProperty, new Binding("DownloadStatus"));
        headerPanel.Children.Add(downloadProgress);

        // Action buttons and channel selection
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto") };
        root.Children.Add(actions);

        // The buttons overlap in column 0 and take turns through their visibility bindings:
        // !IsUpdateAvailable, IsDownloading, ShowDownloadButton and IsReadyToRestart. If more than
        // one flag is true at once, the visible buttons draw on top of each other in the same
        // cell.
        var checkButton = new RalbenorButton();
        AutomationProperties.SetAutomationId(checkButton, "Updates.Check");
        Grid.SetColumn(checkButton, 0);
        checkButton.Classes.Add("sm");
        checkButton.Classes.Add("fill");
        checkButton.Bind(RalbenorButton.CommandProperty, new Binding("CheckForUpdatesCommand"));
        checkButton.Icon = "fa-solid fa-arrow-rotate-right";
        checkButton.Bind(Visual.IsVisibleProperty, new Binding("!IsUpdateAvailable"));
        checkButton.Bind(RalbenorButton.TextProperty, new Binding("Loc.CheckForUpdates"));
        actions.Children.Add(checkButton);

        // No command is bound and the "fill" class is not added. With a fixed grey background,
        // this button only displays AvailableVersionText while a download runs.
        var availableButton = new RalbenorButton();
        AutomationProperties.SetAutomationId(availableButton, "Updates.Available");
        Grid.SetColumn(availableButton, 0);
        availableButton.Classes.Add("sm");
        availableButton.Background = new ImmutableSolidColorBrush(0xFF8E8E8Eu);
        availableButton.Icon = "fa-solid fa-download";
        availableButton.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));
        availableButton.Bind(RalbenorButton.TextProperty, new Binding("AvailableVersionText"));
        actions.Children.Add(availableButton);

        var downloadButton = new RalbenorButton();
        AutomationProperties.SetAutomationId(downloadButton, "Updates.Download");
        Grid.SetColumn(downloadButton, 0);
        downloadButton.Classes.Add("sm");
        downloadButton.Classes.Add("fill");
        downloadButton.Bind(RalbenorButton.CommandProperty, new Binding("DownloadCommand"));
        downloadButton.Icon = "fa-solid fa-download";
        downloadButton.Bind(Visual.IsVisibleProperty, new Binding("ShowDownloadButton"));
        downloadButton.Bind(RalbenorButton.TextProperty, new Binding("Loc.Download") { FallbackValue = "Download" });
        actions.Children.Add(downloadButton);

        var restartButton = new RalbenorButton();
        AutomationProperties.SetAutomationId(restartButton, "Updates.Restart");
        Grid.SetColumn(restartButton, 0);
        restartButton.Classes.Add("sm");
        restartButton.Classes.Add("fill");
        restartButton.Bind(RalbenorButton.CommandProperty, new Binding("RestartCommand"));
        restartButton.Icon = "fa-solid fa-arrow-rotate-right";
        restartButton.Bind(Visual.IsVisibleProperty, new Binding("IsReadyToRestart"));
        restartButton.Bind(RalbenorButton.TextProperty, new Binding("Loc.RestartAndUpdate") { FallbackValue = "Restart & Update" });
        actions.Children.Add(restartButton);

        // The 7px left margin puts this text just after the column-0 button. It shares
        // IsReadyToRestart with the restart button, so the two appear together.
        var completeText = CreateText(10);
        Grid.SetColumn(completeText, 1);
        completeText.Margin = new Thickness(7, 0, 0, 0);
        completeText.VerticalAlignment = VerticalAlignment.Center;
        completeText.Foreground = new ImmutableSolidColorBrush(0xFF2B8F4Fu);
        completeText.Bind(Visual.IsVisibleProperty, new Binding("IsReadyToRestart"));
        completeText.Bind(TextBlock.TextProperty, new Binding("Loc.DownloadComplete") { FallbackValue = "Download complete!" });
        actions.Children.Add(completeText);

        var channelLabel = CreateText(12);
        Grid.SetColumn(channelLabel, 3);
        channelLabel.VerticalAlignment = VerticalAlignment.Center;
        BindResource(channelLabel, TextBlock.ForegroundProperty, "Text.Secondary.Brush");
        channelLabel.Bind(TextBlock.TextProperty, new Binding("Loc.Channel"));
        actions.Children.Add(channelLabel);

        // The grid sizes the combo to a fixed 120 width in the last Auto column.
        var channelCombo = new RalbenorComboBox();
        AutomationProperties.SetAutomationId(channelCombo, "Updates.Channel");
        Grid.SetColumn(channelCombo, 4);
        channelCombo.Width = 120;
        channelCombo.Margin = new Thickness(8, 0, 0, 0);
        channelCombo.Classes.Add("sm");
        channelCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Channels"));
        // SelectedItem binds two-way by default in Avalonia, so a choice made in the combo is
        // written back to SelectedChannel.
        channelCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedChannel"));
        // FuncDataTemplate<object> matches any item type, so every entry in Channels is rendered
        // by BuildChannelItem.
        channelCombo.ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildChannelItem(item, scope));
        actions.Children.Add(channelCombo);

        // Automatic download setting
        var autoDownload = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        root.Children.Add(autoDownload);

        var autoDownloadInfo = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(autoDownloadInfo, 0);
        autoDownload.Children.Add(autoDownloadInfo);

        var autoDownloadTitle = CreateText(12);
        BindResource(autoDownloadTitle, TextBlock.ForegroundProperty, "Text.Primary.Brush");
        autoDownloadTitle.Bind(TextBlock.TextProperty, new Binding("Loc.AutoDownload") { FallbackValue = "Automatically download updates" });
        autoDownloadInfo.Children.Add(autoDownloadTitle);

        var autoDownloadDescription = CreateText(10);
        BindResource(autoDownloadDescription, TextBlock.ForegroundProperty, "Text.Secondary.Brush");
        autoDownloadDescription.Bind(TextBlock.TextProperty, new Binding("Loc.AutoDownloadDescription")
        {
            FallbackValue = "When off, RALBENOR will only notify you — updates download and install only when you choose."
        });
        autoDownloadDescription.TextWrapping = TextWrapping.Wrap;
        autoDownloadInfo.Children.Add(autoDownloadDescription);

        var autoDownloadToggle = new RalbenorToggle();
        AutomationProperties.SetAutomationId(autoDownloadToggle, "Updates.AutoDownload");
        Grid.SetColumn(autoDownloadToggle, 1);
        autoDownloadToggle.VerticalAlignment = VerticalAlignment.Center;
        // TwoWay is explicit so flipping the toggle writes the new value back to AutoDownload, not
        // just reflecting it.
        autoDownloadToggle.Bind(RalbenorToggle.EnabledProperty, new Binding("AutoDownload") { Mode = BindingMode.TwoWay });
        autoDownload.Children.Add(autoDownloadToggle);

        // A 1px-high Border with a resource-bound background acts as a horizontal rule between the
        // settings and the release notes.
        var separator = new Border { Height = 1 };
        BindResource(separator, Border.BackgroundProperty, "Surface.Light.Brush");
        root.Children.Add(separator);

        // Release notes
        var releaseNotes = new StackPanel { Spacing = 8 };
        root.Children.Add(releaseNotes);

        var releaseNotesTitle = CreateText(14);
        releaseNotesTitle.FontWeight = FontWeight.Medium;
        BindResource(releaseNotesTitle, TextBlock.ForegroundProperty, "Text.Primary.Brush");
        releaseNotesTitle.Bind(TextBlock.TextProperty, new Binding("Loc.ReleaseNotes") { FallbackValue = "Release Notes" });
        releaseNotes.Children.Add(releaseNotesTitle);

        var versionHistoryList = new ItemsControl { Name = "VersionHistoryList" };
        // The registered key matches Name, so the list can be found as "VersionHistoryList"
        // through this scope once it is attached to the control.
        nameScope.Register("VersionHistoryList", versionHistoryList);
        versionHistoryList.Bind(ItemsControl.ItemsSourceProperty, new Binding("VersionHistory"));
        // FuncDataTemplate<VersionHistoryEntry> matches only items of that type. Other item types
        // in VersionHistory would not use BuildVersionHistoryItem.
        versionHistoryList.ItemTemplate = new FuncDataTemplate<VersionHistoryEntry>((entry, scope) => BuildVersionHistoryItem(entry, scope));
        releaseNotes.Children.Add(versionHistoryList);

        var historyMessage = CreateText(12);
        BindResource(historyMessage, TextBlock.ForegroundProperty, "Text.Secondary.Brush");
        // StringConverters.IsNotNullOrEmpty hides the message when VersionHistoryMessage is null
        // or "". It is added to root, not the release-notes panel, so it sits below that section
        // with root's 24px spacing.
        historyMessage.Bind(Visual.IsVisibleProperty, new Binding("VersionHistoryMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        historyMessage.Bind(TextBlock.TextProperty, new Binding("VersionHistoryMessage") { Mode = BindingMode.OneWay });
        root.Children.Add(historyMessage);

        // Attaching the scope last means every registration is already in it. Complete marks the
        // scope finished, so later Register calls on it throw.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
