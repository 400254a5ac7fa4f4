using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Tutorial;

/// <summary>
/// Marks a page element as the target of a tour step: its StepId is the <see cref="TutorialStep.Id"/>
/// of the step that highlights it (markup: <c>tutorial:TutorialProperties.StepId="tutorial-canvas"</c>).
/// </summary>
public static class TutorialProperties
{
    public static readonly AttachedProperty<string?> StepIdProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("StepId", typeof(TutorialProperties));

    public static string? GetStepId(Control element) => element.GetValue(StepIdProperty);

    public static void SetStepId(Control element, string? value) => element.SetValue(StepIdProperty, value);
}
