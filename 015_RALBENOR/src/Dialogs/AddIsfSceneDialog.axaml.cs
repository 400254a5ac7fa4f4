/*
 * Window that adds a scene. The Add button's command asks the view model to add the scene and then
 * closes the window, while Cancel and Escape close it without adding.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels.Dialogs;
using ReactiveUI;

namespace RALBENOR.Dialogs
{
    public partial class AddIsfSceneDialog : Window
    {
        public AddIsfSceneDialog()
        {
            AvaloniaXamlLoader.Load(this);
            // Runs after the XAML load, because the named buttons exist only then.
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        public void KeyDownEventHandler(object sender, KeyEventArgs e)
        {
            var handled = false;
            if (e.Key == Key.Escape)
            {
                Close();
                handled = true;
            }

            // Only Escape is marked handled, so other keys keep travelling to other handlers.
            e.Handled = handled;
        }

        private void Continue()
        {
            // Any other DataContext closes the dialog without adding anything.
            if (DataContext is AddIsfSceneDialogViewModel vm)
                vm.AddScene();
            Close();
        }

        private void InitializeComponent()
        {
            var addButton = this.FindControl<RalbenorIconButton>("AddButton");
            if (addButton != null)
                addButton.Command = ReactiveCommand.Create(() => Continue());

            var cancelButton = this.FindControl<RALBENOR.Avalonia.Views.Controls.RalbenorButton>("CancelButton");
            if (cancelButton != null)
                cancelButton.Click += (sender, e) => Close();
        }
    }
}
