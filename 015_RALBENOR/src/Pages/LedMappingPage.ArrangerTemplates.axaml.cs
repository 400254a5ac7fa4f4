/*
 * Keeps two shared data templates that each build a new arranger control, plus the page
 * constructor that loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Reactive.Linq;
using ReactiveUI;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using Avalonia.Platform.Storage;
using RALBENOR.Pages.Controls.LedMapping;
using Xaml.Behaviors.Interactivity;

namespace RALBENOR.Pages
{
    public partial class LedMappingPage : ReactiveUserControl<LedMappingPageViewModel>
    {
        /// <summary>
        /// Both lambda arguments are ignored, so each use of the template creates a new
        /// PathArrangerControl whatever the item is.
        /// </summary>
        private static readonly IDataTemplate PathArrangerTemplate =
            new FuncDataTemplate<object>((_, _) => new PathArrangerControl());

        /// <summary>
        /// Also static, so all pages share one template instance.
        /// </summary>
        private static readonly IDataTemplate MoveArrangerTemplate =
            new FuncDataTemplate<object>((_, _) => new MoveArrangerControl());

        public LedMappingPage()
        {
            // Builds the controls declared in XAML.
            InitializeComponent();
        }
    }
}
