using System;
using System.Reactive.Disposables;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Merge.Contributors;
using RALBENOR.Output.DmxInput;
using RALBENOR.Utils;

namespace RALBENOR.ViewModels;

/// <summary>
/// Members the main window calls on its view model: the sound knobs' handlers, the DMX input the
/// merge service reads, and the start-up steps run before the initial show loads.
/// </summary>
public partial class MainWindowViewModel
{
    // Set once the view model is registered with the show session host, so a second call does not
    // register it twice (the host throws on that).
    private IDisposable? _showSessionRegistration;

    /// <summary>
    /// The DMX input the merge service's DMX-input contributor reads: the app-wide DMX input
    /// service, fed by Art-Net and serial DMX.
    /// </summary>
    public IDmxInputSource ArtNetDmxModeInput => App.ServiceProvider.GetRequiredService<IDmxInputService>();

    /// <summary>
    /// Sound level knob turned by the user: sets the level on the selected faders.
    /// </summary>
    public void AssignedDawMaster(double value) => ApplyAudioToSelectedFaders(nameof(SoundLevel), value);

    /// <summary>
    /// Sound attack knob turned by the user: sets the attack on the selected faders.
    /// </summary>
    public void AssignDawFade(double value) => ApplyAudioToSelectedFaders(nameof(SoundAttack), value);

    /// <summary>
    /// Sound release knob turned by the user: sets the release on the selected faders.
    /// </summary>
    public void AssignDawColorDelay(double value) => ApplyAudioToSelectedFaders(nameof(SoundRelease), value);

    /// <summary>
    /// Registers the view model with the show session host before the initial show loads, so its
    /// <see cref="Attach"/> runs for that show's session and every later one. Runs on the UI
    /// thread, where the host accepts registrations.
    /// </summary>
    public void AttachInitialProgrammerState()
    {
        if (_showSessionRegistration != null || ShowManager is null)
        {
            return;
        }
        _showSessionRegistration = ShowManager.Register(this).DisposeWith(Disposables);
    }

    /// <summary>
    /// Queues, at background priority, the first build of the fixture browser the import picker
    /// shows, so it is ready when the fixtures page first opens. Does nothing once it exists.
    /// </summary>
    public void EnqueueImportPickerPriming()
    {
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var provider = FixturesViewModel?.NodeBrowserProvider;
            if (provider != null && provider.FixtureBrowser == null)
            {
                CommandExecutor.ExecuteCommand(provider.UpdateBindingsCommand);
            }
        }, global::Avalonia.Threading.DispatcherPriority.Background);
    }
}
