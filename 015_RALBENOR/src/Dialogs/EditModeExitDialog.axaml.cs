using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;

namespace RALBENOR.Dialogs
{
    public partial class EditModeExitDialog : Window
    {
        /// <summary>
        /// Parameterless constructor leaves DataContext unset.
        /// </summary>
        public EditModeExitDialog()
        {
            InitializeComponent();
            SetupList.ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateSetupRow());
        }

        /// <summary>
        /// Wires the view model as DataContext so bindings resolve, and closes the window when the
        /// view model raises CloseRequested; the handler is never unsubscribed.
        /// </summary>
        public EditModeExitDialog(EditModeExitDialogViewModel vm)
            : this()
        {
            DataContext = vm;
            vm.CloseRequested += OnCloseRequested;
        }

        /// <summary>
        /// Closes the window without setting a dialog result; the outcome is kept in
        /// <see cref="EditModeExitDialogViewModel.Result"/>.
        /// </summary>
        private void OnCloseRequested(object? sender, EventArgs e) => Close();
    }
}
