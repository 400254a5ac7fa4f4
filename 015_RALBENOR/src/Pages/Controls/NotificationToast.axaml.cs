/*
 * Loads the toast's markup, then adds a "still" class to its root panel when reduced motion is
 * preferred.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using RALBENOR.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.Pages.Controls;
public partial class NotificationToast : UserControl
{
    public NotificationToast()
    {
        InitializeComponent();
        // Runs after loading so Content holds the root; a root that is not a Panel stays unmarked.
        if (App.Services.GetRequiredService<IMotionPreference>().ReduceMotion
            && Content is Panel toast)
            toast.Classes.Add("still");
    }
}
