using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels;

namespace RALBENOR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one group entry; bindings without a source resolve against the item's
        /// DataContext, the group view model, while "$parent[Window]" paths reach the window's view
        /// model for shared panel commands and localized strings.
        /// </summary>
        private static Control CreateGroupItem()
        {
            var item = new RalbenorGroupItem();
            // BeginInit/EndInit batch the property changes so the control finalises its state
            // once, after every binding is attached.
            item.BeginInit();

            item.Bind(RalbenorGroupItem.CancelNamingCommandProperty, new Binding("CancelNamingCommand", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.CommitRenameCommandProperty, new Binding("CommitRenameCommand", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.DeleteCommandProperty, new Binding("DeleteCommand", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.ExclusiveSelectCommandProperty, new Binding("$parent[Window].DataContext.GroupsPanel.SelectOnlyCommand", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.EditFixturesCommandProperty, new Binding("$parent[Window].DataContext.GroupsPanel.EditFixturesCommand", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.EditFixturesTextProperty, new Binding("$parent[Window].DataContext.LocalizationStrings[GroupsMenuEditFixtures]", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.RangeSelectCommandProperty, new Binding("$parent[Window].DataContext.GroupsPanel.RangeSelectCommand", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.GroupColorProperty, new Binding("GroupColor"));
            item.Bind(RalbenorGroupItem.HasAudioProperty, new Binding("HasAudio", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.HasMidiProperty, new Binding("HasMidi", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.HasOscillationProperty, new Binding("HasOscillation", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.HasVstProperty, new Binding("HasVst", BindingMode.OneWay));
            // Dragging is allowed only while the search text is null or empty; if the path cannot
            // resolve, the fallback keeps the item draggable.
            item.Bind(RalbenorGroupItem.IsDraggableProperty, new Binding("$parent[Window].DataContext.GroupsPanel.SearchText")
            {
                Converter = StringConverters.IsNullOrEmpty,
                FallbackValue = "True"
            });
            item.Bind(RalbenorGroupItem.IsMidiLearnActiveProperty, new Binding("$parent[Window].DataContext.AutomationLearning", BindingMode.OneWay));
            item.IsMidiLearnEnabled = true;
            // TwoWay so the control can mark or clear itself as the MIDI learn target and write
            // that back to the group.
            item.Bind(RalbenorGroupItem.IsMidiLearnTargetProperty, new Binding("IsMidiLearnTarget", BindingMode.TwoWay));
            item.Bind(RalbenorGroupItem.IsNamingProperty, new Binding("IsNaming", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.IsSelectedProperty, new Binding("IsSelected", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.IsHighlightedProperty, new Binding("IsHighlighted", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.MidiAssignmentProperty, new Binding("MidiAssignment", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.DeleteTextProperty, new Binding("$parent[Window].DataContext.LocalizationStrings[Delete]", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.SelectCommandProperty, new Binding("ClickCommand", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.RenameTextProperty, new Binding("$parent[Window].DataContext.LocalizationStrings[Rename]", BindingMode.OneWay));
            item.Bind(RalbenorGroupItem.TextProperty, new Binding("Name"));
            // Relative to the item itself, not its data: the tooltip is disabled while the name is
            // being edited.
            item.Bind(ToolTip.ServiceEnabledProperty, new Binding("!IsEditing")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.Self)
            });
            item.Bind(ToolTip.TipProperty, new Binding("TooltipText", BindingMode.OneWay));
            ToolTip.SetPlacement(item, PlacementMode.Top);
            // Negative offset pulls the tooltip 4 pixels toward the item, which sits just above
            // it.
            ToolTip.SetVerticalOffset(item, -4d);
            ToolTip.SetShowDelay(item, 700);

            item.EndInit();
            return item;
        }

        private static IDataTemplate CreateGroupMemberRowTemplate()
        {
            // Every member row gets the same view; the row instance is ignored, and the trailing
            // true enables recycling of created controls.
            return new FuncDataTemplate<GroupMemberRow>((row, scope) => CreateGroupMemberRowView(), true);
        }
    }
}
