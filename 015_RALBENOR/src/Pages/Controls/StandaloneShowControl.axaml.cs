/*
 * Avalonia user control whose visuals and layout come entirely from its paired markup; the
 * code-behind adds no behaviour of its own.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RALBENOR.Data;
using RALBENOR.Merge;
using RALBENOR.Output;
using RALBENOR.Utils;
using RALBENOR.Rendering;
using RALBENOR.Audio;
using System.Collections.Concurrent;

namespace RALBENOR.Pages.Controls;

public partial class StandaloneShowControl : UserControl
{
    public StandaloneShowControl()
    {
        // Loads the paired markup into this control, so anything that touches its child elements
        // must come after this call.
        InitializeComponent();
    }
}
