/*
 * Builds the visual tree for one backup row in code. The row is a bordered panel whose header grid
 * holds a flag tile, a title and rename column, an "applying" label and an action strip, followed
 * by an apply-progress panel and an outcome banner. No control holds data itself: each one binds
 * by path to the row's DataContext, so the same tree serves any item that exposes those properties
 * and commands. Alternatives are switched by paired opposite bindings (IsRenaming and !IsRenaming,
 * IsApplying and !IsApplying, IsDamaged and !IsDamaged), so they swap in place. The outcome
 * severity drives style classes and icons through SeverityIs, and theme brushes follow resource
 * changes through BindResource.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels.DinPixieV2;
using RALBENOR.Views.Firmware;
using Projektanker.Icons.Avalonia;

namespace RALBENOR.Views.DinPixie;

public partial class DinPixieV2BackupsView : UserControl
{
    /// <summary>
    /// Each call builds a new, unshared tree, and every binding resolves against whatever
    /// DataContext the returned row receives.
    /// </summary>
    private Control CreateBackupRow()
    {
        var row = new Border();
        row.Classes.Add("row");
        // Toggles the "dimmed" style class from IsDimmed, so styling keyed on that class applies
        // only while the flag is true.
        row.BindClass("dimmed", new Binding("IsDimmed"), null);

        var content = new StackPanel { Spacing = 10 };
        row.Child = content;

        // The tile sits in the Auto column 0 and the title column takes the remaining width in
        // column 1. The applying label and the action strip share the Auto column 2.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        content.Children.Add(header);

        header.Children.Add(CreateTile());
        header.Children.Add(CreateTitleColumn());

        // This label shares column 2 with the strip from CreateActions, which binds to
        // !IsApplying. While a backup is being applied, the label replaces the buttons.
        var applying = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        Grid.SetColumn(applying, 2);
        BindResource(applying, TextBlock.ForegroundProperty, "Text.Primary.Brush");
        applying.Bind(Visual.IsVisibleProperty, new Binding("IsApplying"));
        applying.Bind(TextBlock.TextProperty, new Binding("Strings.ApplyingText"));
        header.Children.Add(applying);

        header.Children.Add(CreateActions());

        // Both sit below the header in the vertical stack and hide themselves: progress when
        // IsApplying is false, the outcome when Outcome is null.
        content.Children.Add(CreateProgress());
        content.Children.Add(CreateOutcome());

        return row;
    }

    /// <summary>
    /// A Panel stacks its children in one cell, so the three flag icons occupy the same spot. Each
    /// one shows only while its own flag is true, and the last one added draws on top.
    /// </summary>
    private static Border CreateTile()
    {
        var tile = new Border();
        Grid.SetColumn(tile, 0);
        tile.Classes.Add("tile");
        // The tile's warning class follows IsDamaged, the same flag that shows the triangle icon.
        tile.BindClass("warning", new Binding("IsDamaged"), null);
        tile.Bind(ToolTip.TipProperty, new Binding("KindTooltip"));

        var icons = new Panel();
        tile.Child = icons;
        icons.Children.Add(CreateFlagIcon("fa-solid fa-bookmark", "IsPinned"));
        icons.Children.Add(CreateFlagIcon("fa-solid fa-clock-rotate-left", "IsAutomatic"));
        icons.Children.Add(CreateFlagIcon("fa-solid fa-triangle-exclamation", "IsDamaged"));
        return tile;
    }

    /// <summary>
    /// The visibility path names a boolean on the row item, so one helper serves all three flags.
    /// </summary>
    private static Icon CreateFlagIcon(string value, string visiblePath)
    {
        var icon = new Icon();
        icon.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        icon.Value = value;
        return icon;
    }

    /// <summary>
    /// This is an instance method rather than static because the rename box hooks
    /// OnRenameBoxLostFocus, an instance handler of the view.
    /// </summary>
    private StackPanel CreateTitleColumn()
    {
        var column = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(column, 1);

        // The title row shows while not renaming and the name box below shows while renaming, so
        // the editor replaces the title in place.
        var titleRow = new DinPixieTitleRowPanel();
        titleRow.Bind(Visual.IsVisibleProperty, new Binding("!IsRenaming"));
        titleRow.Spacing = 8;
        column.Children.Add(titleRow);

        var title = new TextBlock();
        title.Classes.Add("title");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        // NoWrap with an ellipsis keeps long names on one line, and the tooltip bound to Name
        // still exposes the full text.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.TextWrapping = TextWrapping.NoWrap;
        title.Bind(ToolTip.TipProperty, new Binding("Name"));
        titleRow.Children.Add(title);

        var newTag = new Border();
        newTag.Classes.Add("tag");
        newTag.Classes.Add("new");
        newTag.VerticalAlignment = VerticalAlignment.Center;
        newTag.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
        var newText = new TextBlock();
        newText.Bind(TextBlock.TextProperty, new Binding("Strings.NewTag"));
        newTag.Child = newText;
        titleRow.Children.Add(newTag);

        var matchTag = new Border();
        matchTag.Classes.Add("tag");
        matchTag.Classes.Add("match");
        matchTag.VerticalAlignment = VerticalAlignment.Center;
        matchTag.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        matchTag.Bind(ToolTip.TipProperty, new Binding("Strings.MatchTooltip"));
        var matchContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        matchTag.Child = matchContent;
        var matchIcon = new Icon { FontSize = 9 };
        BindResource(matchIcon, TemplatedControl.ForegroundProperty, "State.Success.Brush");
        matchIcon.Value = "fa-solid fa-check";
        matchIcon.VerticalAlignment = VerticalAlignment.Center;
        matchContent.Children.Add(matchIcon);
        var matchText = new TextBlock();
        matchText.Bind(TextBlock.TextProperty, new Binding("Strings.MatchTag"));
        matchContent.Children.Add(matchText);
        titleRow.Children.Add(matchTag);

        var nameBox = new RalbenorTextBox();
        AutomationProperties.SetAutomationId(nameBox, "DinPixie.Backup.Name");
        nameBox.Classes.Add("rename");
        nameBox.Bind(Visual.IsVisibleProperty, new Binding("IsRenaming"));
        // Listening with both Direct and Bubble routing means the handler runs for focus loss
        // raised on the box itself and for focus loss bubbling up from elements inside it.
        nameBox.AddHandler(InputElement.LostFocusEvent, OnRenameBoxLostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        nameBox.MaxLength = 128;
        nameBox.Style = RalbenorTextBoxStyle.Inline;
        // TwoWay writes each edit into EditName, which is kept separate from Name so the title
        // keeps its value until a command acts on the edit.
        nameBox.Bind(TextBox.TextProperty, new Binding("EditName") { Mode = BindingMode.TwoWay });
        var commit = new KeyBinding();
        // The third argument anchors the binding to nameBox. A KeyBinding is not part of the
        // visual tree, so without the anchor it has no DataContext from which to resolve
        // CommitRenameCommand.
        commit.Bind(KeyBinding.CommandProperty, new Binding("CommitRenameCommand"), nameBox);
        commit.Gesture = KeyGesture.Parse("Enter");
        nameBox.KeyBindings.Add(commit);
        var cancel = new KeyBinding();
        cancel.Bind(KeyBinding.CommandProperty, new Binding("CancelRenameCommand"), nameBox);
        cancel.Gesture = KeyGesture.Parse("Escape");
        nameBox.KeyBindings.Add(cancel);
        column.Children.Add(nameBox);

        var details = new TextBlock();
        details.Classes.Add("details");
        // The details and damage texts swap on IsDamaged, so a damaged backup shows the damage
        // message in place of its details.
        details.Bind(Visual.IsVisibleProperty, new Binding("!IsDamaged"));
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        column.Children.Add(details);

        var damage = new TextBlock();
        damage.Classes.Add("details");
        damage.Classes.Add("damage");
        damage.Bind(Visual.IsVisibleProperty, new Binding("IsDamaged"));
        damage.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        damage.Bind(TextBlock.TextProperty, new Binding("Strings.DamagedText"));
        damage.Bind(ToolTip.TipProperty, new Binding("Strings.DamagedTooltip"));
        column.Children.Add(damage);

        return column;
    }

    /// <summary>
    /// The whole strip hides during apply. For a damaged backup, the apply split button hides while
    /// the More button stays, and within its menu only Delete remains visible.
    /// </summary>
    private static StackPanel CreateActions()
    {
        var actions = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 2);
        actions.Bind(Visual.IsVisibleProperty, new Binding("!IsApplying"));
        actions.Orientation = Orientation.Horizontal;
        actions.Spacing = 8;

        var split = new StackPanel();
        split.Bind(Visual.IsVisibleProperty, new Binding("!IsDamaged"));
        split.Orientation = Orientation.Horizontal;
        actions.Children.Add(split);

        var apply = new Button();
        AutomationProperties.SetAutomationId(apply, "DinPixie.Backup.Apply");
        apply.Classes.Add("rowAction");
        apply.Classes.Add("left");
        // The main button passes the row's DefaultApplyScope, while each flyout item passes a
        // fixed scope to the same ApplyCommand.
        apply.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        apply.Bind(Button.CommandParameterProperty, new Binding("DefaultApplyScope"));
        apply.Bind(InputElement.IsEnabledProperty, new Binding("CanApply"));
        apply.Bind(ContentControl.ContentProperty, new Binding("Strings.ApplyButton"));
        split.Children.Add(apply);

        var choose = new Button();
        AutomationProperties.SetAutomationId(choose, "DinPixie.Backup.ApplyChoose");
        choose.Classes.Add("rowAction");
        choose.Classes.Add("right");
        // The chevron's enabled state comes from the enclosing UserControl's DataContext.IsIdle,
        // not from the row item. It is therefore disabled for every row while the view model is
        // not idle, regardless of CanApply.
        choose.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsIdle")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        choose.Bind(ToolTip.TipProperty, new Binding("Strings.ApplyChooseTooltip"));

        var applyMenu = new MenuFlyout();
        applyMenu.FlyoutPresenterClasses.Add("plain");
        applyMenu.Placement = PlacementMode.BottomEdgeAlignedRight;
        // The menu order is a caption, three scope items each gated by its own Can* flag, a
        // separator, and a closing note caption.
        applyMenu.Items.Add(CreateCaptionItem("DinPixie.Backup.ApplyMenuTitle", "Strings.ApplyMenuTitle"));
        applyMenu.Items.Add(CreateApplyItem("DinPixie.Backup.ApplyBoth", DinPixieBackupApplyScope.SettingsAndShow, "Strings.ApplyBothHeader", "CanApplySettingsAndShow"));
        applyMenu.Items.Add(CreateApplyItem("DinPixie.Backup.ApplySettings", DinPixieBackupApplyScope.SettingsOnly, "Strings.ApplySettingsHeader", "CanApplySettings"));
        applyMenu.Items.Add(CreateApplyItem("DinPixie.Backup.ApplyShow", DinPixieBackupApplyScope.ShowOnly, "Strings.ApplyShowHeader", "CanApplyShow"));
        applyMenu.Items.Add(new Separator());
        applyMenu.Items.Add(CreateCaptionItem("DinPixie.Backup.ApplyNote", "ApplyNote"));
        choose.Flyout = applyMenu;
        choose.Content = new Icon { Value = "fa-solid fa-chevron-down" };
        split.Children.Add(choose);

        var more = new Button();
        AutomationProperties.SetAutomationId(more, "DinPixie.Backup.More");
        more.Bind(AutomationProperties.NameProperty, new Binding("Strings.MoreActions"));
        more.Classes.Add("rowAction");
        more.Classes.Add("icon");
        more.Bind(ToolTip.TipProperty, new Binding("Strings.MoreActions"));

        var moreMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };

        // Rename and Export hide for damaged backups, but Delete does not, so a damaged entry can
        // still be removed.
        var rename = CreateMenuItem("DinPixie.Backup.Rename", "BeginRenameCommand", "Strings.RenameHeader", "fa-solid fa-pen");
        rename.Bind(Visual.IsVisibleProperty, new Binding("!IsDamaged"));
        moreMenu.Items.Add(rename);

        var export = CreateMenuItem("DinPixie.Backup.Export", "ExportCommand", "Strings.ExportHeader", "fa-solid fa-download");
        export.Bind(Visual.IsVisibleProperty, new Binding("!IsDamaged"));
        moreMenu.Items.Add(export);

        var delete = CreateMenuItem("DinPixie.Backup.Delete", "DeleteCommand", "Strings.DeleteHeader", "fa-solid fa-trash-can");
        delete.Classes.Add("danger");
        moreMenu.Items.Add(delete);

        more.Flyout = moreMenu;
        more.Content = new Icon { Value = "fa-solid fa-ellipsis" };
        actions.Children.Add(more);

        return actions;
    }

    /// <summary>
    /// Caption items bind no command. Their header is a TextBlock bound to the given path, so the
    /// caption text can come from Strings or directly from the row.
    /// </summary>
    private static MenuItem CreateCaptionItem(string automationId, string textPath)
    {
        var item = new MenuItem();
        AutomationProperties.SetAutomationId(item, automationId);
        item.Classes.Add("caption");
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        item.Header = text;
        return item;
    }

    /// <summary>
    /// The scope is a constant CommandParameter, so all three items call ApplyCommand and differ
    /// only in scope, header and enable flag.
    /// </summary>
    private static MenuItem CreateApplyItem(string automationId, DinPixieBackupApplyScope scope, string headerPath, string enabledPath)
    {
        var item = new MenuItem();
        AutomationProperties.SetAutomationId(item, automationId);
        item.Bind(MenuItem.CommandProperty, new Binding("ApplyCommand"));
        item.CommandParameter = scope;
        item.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Binding(headerPath));
        item.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
        return item;
    }

    /// <summary>
    /// This is a general action item: a command, a header and a fixed-size icon, all resolved from
    /// the row's DataContext.
    /// </summary>
    private static MenuItem CreateMenuItem(string automationId, string commandPath, string headerPath, string iconValue)
    {
        var item = new MenuItem();
        AutomationProperties.SetAutomationId(item, automationId);
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        item.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Binding(headerPath));
        item.Icon = new Icon { FontSize = 12, Value = iconValue };
        return item;
    }

    /// <summary>
    /// The panel is visible only while IsApplying is true, which is the same time the applying
    /// label replaces the actions. StepListView receives ApplySteps, and the warning callout is
    /// shown alongside it for the whole apply.
    /// </summary>
    private static StackPanel CreateProgress()
    {
        var progress = new StackPanel { Margin = new Thickness(38, 0, 0, 0) };
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsApplying"));
        progress.Spacing = 10;

        var steps = new StepListView();
        steps.Bind(StepListView.StepsProperty, new Binding("ApplySteps"));
        progress.Children.Add(steps);

        var callout = new Border();
        callout.Classes.Add("callout");
        var calloutGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10
        };
        callout.Child = calloutGrid;

        var warningIcon = new Icon();
        Grid.SetColumn(warningIcon, 0);
        warningIcon.FontSize = 12;
        BindResource(warningIcon, TemplatedControl.ForegroundProperty, "State.Warning.Brush");
        warningIcon.Value = "fa-solid fa-triangle-exclamation";
        warningIcon.VerticalAlignment = VerticalAlignment.Center;
        calloutGrid.Children.Add(warningIcon);

        var warningText = new TextBlock();
        Grid.SetColumn(warningText, 1);
        warningText.FontSize = 12;
        BindResource(warningText, TextBlock.ForegroundProperty, "Text.Primary.Brush");
        warningText.Bind(TextBlock.TextProperty, new Binding("Strings.ApplyWarning"));
        warningText.TextWrapping = TextWrapping.Wrap;
        calloutGrid.Children.Add(warningText);

        progress.Children.Add(callout);
        return progress;
    }

    /// <summary>
    /// The banner is visible whenever Outcome is non-null, and each part keys on Outcome.Severity.
    /// For example, with Warning the warning class is on, the success icon shows, the error icon
    /// and result lines hide, and dismiss hides. With Error the error class, error icon and lines
    /// show. With Success only the success icon and dismiss show.
    /// </summary>
    private Border CreateOutcome()
    {
        var outcome = new Border();
        outcome.Classes.Add("outcome");
        // Severity classes let styles tint the banner, and the warning and error classes are never
        // active together.
        outcome.BindClass("warning", SeverityIs(ObjectConverters.Equal, DinPixieV2SaveResultSeverity.Warning), null);
        outcome.BindClass("error", SeverityIs(ObjectConverters.Equal, DinPixieV2SaveResultSeverity.Error), null);
        outcome.Bind(Visual.IsVisibleProperty, new Binding("Outcome") { Converter = ObjectConverters.IsNotNull });

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12
        };
        outcome.Child = grid;

        var icons = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icons, 0);
        grid.Children.Add(icons);

        var successIcon = new Icon { FontSize = 28 };
        BindResource(successIcon, TemplatedControl.ForegroundProperty, "State.Success.Brush");
        successIcon.Value = "fa-regular fa-circle-check";
        successIcon.Bind(Visual.IsVisibleProperty, SeverityIs(ObjectConverters.NotEqual, DinPixieV2SaveResultSeverity.Error));
        icons.Children.Add(successIcon);

        var errorIcon = new Icon { FontSize = 24 };
        BindResource(errorIcon, TemplatedControl.ForegroundProperty, "State.Error.Brush");
        errorIcon.Value = "fa-regular fa-circle-xmark";
        errorIcon.Bind(Visual.IsVisibleProperty, SeverityIs(ObjectConverters.Equal, DinPixieV2SaveResultSeverity.Error));
        icons.Children.Add(errorIcon);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var message = new TextBlock { FontSize = 13 };
        BindResource(message, TextBlock.ForegroundProperty, "Text.Primary.Brush");
        message.Bind(TextBlock.TextProperty, new Binding("Outcome.Message"));
        message.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(message);

        var details = new TextBlock();
        details.Classes.Add("details");
        // The details line is hidden when OutcomeDetails has no text, so it leaves no blank gap
        // under the message.
        details.Bind(Visual.IsVisibleProperty, new Binding("OutcomeDetails") { Converter = StringConverters.IsNotNullOrEmpty });
        details.Bind(TextBlock.TextProperty, new Binding("OutcomeDetails"));
        details.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(details);

        var lines = new ItemsControl();
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Outcome.Lines"));
        lines.Bind(Visual.IsVisibleProperty, SeverityIs(ObjectConverters.Equal, DinPixieV2SaveResultSeverity.Error));
        // Each DinPixieV2SaveResultLine item gets its own control from CreateSaveResultLine. The
        // template ignores its parameters and relies on the item becoming that control's
        // DataContext.
        lines.ItemTemplate = new FuncDataTemplate<DinPixieV2SaveResultLine>((_, _) => CreateSaveResultLine());
        texts.Children.Add(lines);

        var dismiss = new RalbenorButton();
        Grid.SetColumn(dismiss, 2);
        dismiss.VerticalAlignment = VerticalAlignment.Top;
        // Negative top and right margins pull the dismiss button 4 units up and 6 units right
        // toward the banner corner.
        dismiss.Margin = new Thickness(0, -4, -6, 0);
        AutomationProperties.SetAutomationId(dismiss, "DinPixie.Backup.OutcomeDismiss");
        dismiss.Classes.Add("xs");
        dismiss.Classes.Add("circle");
        dismiss.Classes.Add("bannerClose");
        dismiss.Style = RalbenorButtonStyle.Ghost;
        dismiss.Icon = "fa-solid fa-xmark";
        dismiss.Bind(RalbenorButton.CommandProperty, new Binding("DismissOutcomeCommand"));
        dismiss.Bind(ToolTip.TipProperty, new Binding("Strings.Dismiss"));
        dismiss.Bind(Visual.IsVisibleProperty, SeverityIs(ObjectConverters.Equal, DinPixieV2SaveResultSeverity.Success));
        grid.Children.Add(dismiss);

        return outcome;
    }

    /// <summary>
    /// Compares Outcome.Severity with the given value through the converter: Equal yields true on a
    /// match and NotEqual on a mismatch. FallbackValue and TargetNullValue give the binding a value
    /// when Outcome or its severity is absent.
    /// </summary>
    private static Binding SeverityIs(IValueConverter converter, DinPixieV2SaveResultSeverity severity) =>
        new Binding("Outcome.Severity")
        {
            Converter = converter,
            ConverterParameter = severity,
            FallbackValue = "False",
            TargetNullValue = "False"
        };

    /// <summary>
    /// Binding to the resource observable, rather than reading the resource once, makes the
    /// property update when the resource found from this control changes, for example on a theme
    /// switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
