using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.ViewModels;
using RALBENOR.Pages;
using RALBENOR.Pages.Controls.LedMapping;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Scenes;
using RALBENOR.ViewModels.Controls.LedMapping;
using ReactiveUI;
using Splat;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The LED page's per-parameter Osc and Audio buttons open the oscillator and audio popups on the parameter's knob.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class ScreensTests
{
    private static T Find<T>(ILogical root, string automationId) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Single(c => AutomationProperties.GetAutomationId(c) == automationId);

    private static TPopup Open<TPopup>(Button button) where TPopup : Control
    {
        // As a user's click: the button opens its flyout and raises Click for the page's handler.
        ControlAutomationPeer.CreatePeerForElement(button).GetProvider<IInvokeProvider>()!.Invoke();
        Dispatcher.UIThread.RunJobs();
        return Assert.IsType<TPopup>(((Flyout)button.Flyout!).Content);
    }

    [AvaloniaFact]
    public void LedPageParameterButtons_OpenTheOscillatorAndAudioPopupsOnTheKnob()
    {
        var knob = new SceneKnobViewModel(SceneKnobReflector.Find(new CanvasColorGrade(), nameof(CanvasColorGrade.Brightness))!);
        // The program's app builder step (UseReactiveUI) that lets a ReactiveUserControl page activate.
        Locator.CurrentMutable.RegisterConstant(new AvaloniaActivationForViewFetcher(), typeof(IActivationForViewFetcher));
        var main = ProgramServices.OpenMain();
        // The page as the main window shows it, over the program's LED mapping view model.
        var page = new LedMappingPage { DataContext = main.LedMappingPageViewModel };
        var window = new Window { Width = 1000, Height = 700, Content = page };
        window.Show();
        // The scene's knobs as the page's view model hands them to the parameter list.
        page.FindControl<ItemsControl>("SceneParametersList")!.ItemsSource = new[] { new SelectableItem<SceneKnobViewModel>(knob) };
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        var buttons = page.GetLogicalDescendants().OfType<Button>().Where(b => b.Tag == knob).ToList();

        var oscillator = Open<OscillatorPopup>(buttons.Single(b => Equals(b.Content, "Osc")));
        Assert.Same(knob, oscillator.DataContext);
        Assert.True(knob.HasOscillator);
        var speed = knob.OscillatorSpeed;
        Find<RalbenorButton>(oscillator, "Led.Oscillator.Faster").Command!.Execute(null);
        Assert.Equal(speed + 1, knob.OscillatorSpeed);

        var audio = Open<AudioPopup>(buttons.Single(b => Equals(b.Content, "Audio")));
        Assert.Same(knob, audio.DataContext);
        Assert.True(knob.HasAudio);
        var level = Find<RalbenorKnob>(audio, "Led.Audio.Level");
        Assert.Equal(100, level.Value);
        level.Value = 40;
        Assert.Equal(40, knob.AudioLevel);
        Assert.Equal(50, Find<RalbenorKnob>(audio, "Led.Audio.Attack").Value);
        window.Close();
    }
}
