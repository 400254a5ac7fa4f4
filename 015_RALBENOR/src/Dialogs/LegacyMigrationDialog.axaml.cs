/*
 * Shows a window with three buttons and records which one closed it as a MigrationChoice in
 * Result, which the caller reads after the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.Dialogs
{
    public partial class LegacyMigrationDialog : Window
    {
        public enum MigrationChoice
        {
            RemoveOldVersion,
            RemindLater
        }

        /// <summary>
        /// Starts as RemindLater, so closing the window any way other than the remove button reads
        /// as postponing.
        /// </summary>
        public MigrationChoice Result { get; private set; } = MigrationChoice.RemindLater;

        public LegacyMigrationDialog()
        {
            InitializeComponent();

            // Bindings resolve against the localization view model from the app's service
            // container, and GetRequiredService throws if none is registered.
            DataContext = App.Services.GetRequiredService<ILocalizationViewModel>();

            var cancelButton = this.FindControl<RalbenorButton>("CloseButton");
            var removeButton = this.FindControl<RalbenorButton>("RemoveButton");
            var remindLaterButton = this.FindControl<RalbenorButton>("RemindLaterButton");

            removeButton.Click += (_, __) => { Result = MigrationChoice.RemoveOldVersion; Close(); };
            remindLaterButton.Click += (_, __) => { Result = MigrationChoice.RemindLater; Close(); };
            // The close button counts as RemindLater, matching the default.
            cancelButton.Click += (_, __) => { Result = MigrationChoice.RemindLater; Close(); };
        }
    }
}
