/*
 * A user control that exposes six Avalonia styled properties for its markup or parent to bind:
 * five nullable strings and an open flag. Each CLR property reads and writes through GetValue and
 * SetValue, so bindings, styles and change notifications all pass through the property system.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace RALBENOR.Views.DinPixie
{
    public partial class DinPixieUniverseHeader : UserControl
    {
        /// <summary>
        /// Registered with no default, so Title stays null until it is set or bound; the other four
        /// text properties work the same way.
        /// </summary>
        public static readonly StyledProperty<string?> TitleProperty =
            AvaloniaProperty.Register<DinPixieUniverseHeader, string?>(nameof(Title));

        public static readonly StyledProperty<string?> TipProperty =
            AvaloniaProperty.Register<DinPixieUniverseHeader, string?>(nameof(Tip));

        public static readonly StyledProperty<string?> OpenSummaryProperty =
            AvaloniaProperty.Register<DinPixieUniverseHeader, string?>(nameof(OpenSummary));

        public static readonly StyledProperty<string?> ClosedSummaryProperty =
            AvaloniaProperty.Register<DinPixieUniverseHeader, string?>(nameof(ClosedSummary));

        public static readonly StyledProperty<string?> WasTextProperty =
            AvaloniaProperty.Register<DinPixieUniverseHeader, string?>(nameof(WasText));

        /// <summary>
        /// Defaults to true. TwoWay as the default binding mode means a change made inside the
        /// control flows back to the bound source without Mode=TwoWay being written.
        /// </summary>
        public static readonly StyledProperty<bool> IsOpenProperty =
            AvaloniaProperty.Register<DinPixieUniverseHeader, bool>(nameof(IsOpen), true, defaultBindingMode: BindingMode.TwoWay);

        public DinPixieUniverseHeader()
        {
            // Loads the paired XAML, which must happen before any of its child elements exist.
            InitializeComponent();
        }

        public string? Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string? Tip
        {
            get => GetValue(TipProperty);
            set => SetValue(TipProperty, value);
        }

        public string? OpenSummary
        {
            get => GetValue(OpenSummaryProperty);
            set => SetValue(OpenSummaryProperty, value);
        }

        public string? ClosedSummary
        {
            get => GetValue(ClosedSummaryProperty);
            set => SetValue(ClosedSummaryProperty, value);
        }

        public string? WasText
        {
            get => GetValue(WasTextProperty);
            set => SetValue(WasTextProperty, value);
        }

        public bool IsOpen
        {
            get => GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }
    }
}
