/*
 * Builds the popup from its markup, then pushes each on/off change of its audio toggle into the
 * current scene-knob view model's AudioEnabled setting.
 */
using Avalonia.Controls;
using RALBENOR.Avalonia;
using RALBENOR.ViewModels.Controls.LedMapping;

namespace RALBENOR.Pages.Controls.LedMapping;

public partial class AudioPopup : UserControl
{
    public AudioPopup()
    {
        InitializeComponent();
        // Without a control named AudioToggle, no handler is attached.
        if (this.FindControl<RalbenorToggle>("AudioToggle") is { } audioToggle)
            audioToggle.Changed += enabled =>
            {
                // DataContext is read on each change, so a context assigned later still gets
                // updates.
                if (DataContext is SceneKnobViewModel vm)
                    vm.AudioEnabled = enabled;
            };
    }
}
