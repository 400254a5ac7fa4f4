/*
 * Avalonia user control whose constructor only builds its content from the control's markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using RALBENOR.Models;
using RALBENOR.Services;
using RALBENOR.Rendering;

namespace RALBENOR.Pages;

public partial class ProgramUserControl : UserControl
{
    public ProgramUserControl()
    {
        // Loads the markup-defined children; without it the control renders empty.
        InitializeComponent();
    }
}
