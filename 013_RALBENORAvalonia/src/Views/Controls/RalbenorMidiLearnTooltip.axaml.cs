/*
 * Shows a MIDI-learn hint whose own visibility follows IsActive, while its text and pointer
 * triangle are pushed into two named child controls. The static constructor hides every instance
 * by default and registers class change handlers for the three styled properties. Child references
 * are looked up both when a template is applied and on load, and the current Text and ShowTriangle
 * values are then pushed to them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Avalonia.Views.Controls
{
    /// <summary>
    /// Custom tooltip with a pointing triangle at the bottom.
    /// </summary>
    public partial class RalbenorMidiLearnTooltip : UserControl
    {
        /// <summary>
        /// Stays null until a lookup finds the child; the update methods do nothing while it is
        /// null.
        /// </summary>
        private TextBlock? _tooltipText;
        private Polygon? _trianglePointer;

        public static readonly StyledProperty<bool> IsActiveProperty =
            AvaloniaProperty.Register<RalbenorMidiLearnTooltip, bool>(
                nameof(IsActive),
                defaultValue: false);

        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<RalbenorMidiLearnTooltip, string>(
                nameof(Text),
                defaultValue: string.Empty);

        public static readonly StyledProperty<bool> ShowTriangleProperty =
            AvaloniaProperty.Register<RalbenorMidiLearnTooltip, bool>(
                nameof(ShowTriangle),
                defaultValue: true);

        public bool IsActive
        {
            get => GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public bool ShowTriangle
        {
            get => GetValue(ShowTriangleProperty);
            set => SetValue(ShowTriangleProperty, value);
        }

        static RalbenorMidiLearnTooltip()
        {
            // A new instance starts hidden. IsActive also defaults to false, so no change event
            // would fire to hide it.
            IsVisibleProperty.OverrideDefaultValue<RalbenorMidiLearnTooltip>(false);
            
            // Only IsActive drives IsVisible, so a direct IsVisible assignment is replaced on the
            // next IsActive change.
            IsActiveProperty.Changed.AddClassHandler<RalbenorMidiLearnTooltip>((x, _) => x.UpdateVisibility());
            TextProperty.Changed.AddClassHandler<RalbenorMidiLearnTooltip>((x, _) => x.UpdateText());
            ShowTriangleProperty.Changed.AddClassHandler<RalbenorMidiLearnTooltip>((x, _) => x.UpdateTriangleVisibility());
        }

        public RalbenorMidiLearnTooltip()
        {
            InitializeComponent();
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            // FindControl yields null when no element has this name, which leaves the update
            // methods as no-ops.
            _tooltipText = this.FindControl<TextBlock>("TooltipText");
            _trianglePointer = this.FindControl<Polygon>("TrianglePointer");
            UpdateText();
            UpdateTriangleVisibility();
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // Repeating the lookup lets Text or ShowTriangle values set before the children were
            // found reach them here.
            _tooltipText = this.FindControl<TextBlock>("TooltipText");
            _trianglePointer = this.FindControl<Polygon>("TrianglePointer");
            UpdateText();
            UpdateTriangleVisibility();
        }

        private void UpdateVisibility()
        {
            // No other state is checked, so IsActive true with empty Text still shows the control.
            IsVisible = IsActive;
        }

        private void UpdateText()
        {
            if (_tooltipText != null)
            {
                _tooltipText.Text = Text;
            }
        }

        private void UpdateTriangleVisibility()
        {
            if (_trianglePointer != null)
            {
                _trianglePointer.IsVisible = ShowTriangle;
            }
        }
    }
}
