/*
 * Gives Avalonia code one place to reach the program's core services and to build view models and
 * helper objects. Properties hand out service instances. Methods construct oscillator and fader
 * view models, plus MIDI, LED-snapping, point-position and keyboard helpers, from the arguments
 * passed in.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Mutations;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Midi;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Merge;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using RALBENOR.Utils;

namespace RALBENOR.Avalonia;

public interface IRalbenorAvaloniaFabric
{
    // Core Services
    IMidiLearnService MidiLearnService { get; }
    IMergeService MergeService { get; }
    IConfigurationStore ConfigurationStore { get; }
    IFixtureStore FixtureStore { get; }
    /// <summary>
    /// Time is read through the standard .NET TimeProvider abstraction rather than from the system
    /// clock directly.
    /// </summary>
    TimeProvider Clock { get; }
    IBackgroundWork BackgroundWork { get; }
    IMutationDispatcher Dispatcher { get; }
    IUndoableDispatch UndoableDispatch { get; }
    IProgrammerState ProgrammerState { get; }
    IUiTickService UiTickService { get; }

    // ViewModel Factories
    IOscillatorViewModel GetOscillatorViewModel(Guid oscillatorId, Guid programId, IEnumerable<IFaderViewModel> faders, IRalbenorLogger logger, ITimingProvider timingProvider);
    IEnumerable<IFaderViewModel> GetFadersForPixel(PixelOrderingType pixelOrderingType, FaderSize faderSize, ILocalizationViewModel localizationViewModel);
    /// <summary>
    /// Its only difference from GetFadersForPixel is the extra pixelCount argument.
    /// </summary>
    IEnumerable<IFaderViewModel> CreateFaders(PixelOrderingType pixelOrderingType, FaderSize faderSize, ILocalizationViewModel localizationViewModel, uint pixelCount);

    // MIDI / Window Utilities
    IMidiEventValueToClickConverter CreateMidiEventValueToClickConverter();
    IPointPositionManager CreatePointPositionManager();
    ILedSnappingService CreateLedSnappingService();
    IKeyboardAssistant GetKeyboardAssistant();
    IKeyboardProvider GetKeyboardProvider();
}
