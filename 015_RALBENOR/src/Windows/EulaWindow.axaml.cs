/*
 * Shows the agreement and records the user's choice in Accepted, which starts false and only the
 * accept button sets true, so a caller reading it after closing sees false for decline, Escape or
 * any other close.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Windows
{
    public partial class EulaWindow : Window
    {
        public bool Accepted { get; private set; } = false;

        public EulaWindow()
        {
            InitializeComponent();

            // Each lifecycle event leaves a UI breadcrumb, so the open, focus and close order can
            // be traced.
            Opened += (_, _) => Breadcrumbs.Drop("UI", "Eula.Opened");
            Activated += (_, _) => Breadcrumbs.Drop("UI", "Eula.Activated");
            Closed += (_, _) => Breadcrumbs.Drop("UI", "Eula.Closed");

            KeyDown += OnOuterKeyDown;
            AcceptButton.Click += OnAccept;
            DeclineButton.Click += OnDecline;
        }

        private void OnOuterKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Accepted = false;
                Close();
                // Marking Escape handled stops other handlers from also acting on it.
                e.Handled = true;
            }
        }

        private void OnAccept(object? sender, RoutedEventArgs e)
        {
            Accepted = true;
            Close();
        }

        private void OnDecline(object? sender, RoutedEventArgs e)
        {
            Accepted = false;
            Close();
        }
    }
}
