/*
 * Builds view models and helper services for the Avalonia front end from dependencies that are
 * assigned to its settable properties after construction. Oscillator view models draw on
 * ConfigurationStore, Dispatcher and UndoableDispatch, so those must be wired before
 * GetOscillatorViewModel is called. Fader creation runs from CreateFaders through
 * GetFadersForPixel to GetFaderViewModel and MapNameToChannelType. Each pixel gets a fresh set of
 * faders whose order follows the pixel's colour ordering and whose count doubles when every
 * channel carries a fine companion. The other factory methods return new converter, positioning
 * and snapping objects, or the shared keyboard provider instance.
 */
using Avalonia.Controls;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Midi;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Merge;
using RALBENOR.Midi;
using RALBENOR.Mutations;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using System;
using System.Collections.Generic;
using System.Linq;
namespace RALBENOR.Avalonia
{
    /// <summary>
    /// Avalonia-specific implementation of IRalbenorAvaloniaFabric.
    /// Creates ViewModels, services, and converters for the Avalonia platform.
    /// </summary>
    public class RalbenorAvaloniaFabric : IRalbenorAvaloniaFabric
    {
        /// <summary>
        /// Dependencies start null except Clock and BackgroundWork, and nothing here creates them,
        /// so startup code has to assign them before the factory methods that read them run.
        /// </summary>
        public IMergeService MergeService { get; set; }
        public IConfigurationStore ConfigurationStore { get; set; }
        public IFixtureStore FixtureStore { get; set; }
        public IMutationDispatcher Dispatcher { get; set; }
        /// <summary>
        /// Passed straight to each OscillatorViewModel; unlike ConfigurationStore and Dispatcher it
        /// is not checked first, so a null value reaches the constructor as it is.
        /// </summary>
        public IUndoableDispatch UndoableDispatch { get; set; }
        public IProgrammerState ProgrammerState { get; set; }
        public IUiTickService UiTickService { get; set; }
        public IMidiLearnService MidiLearnService { get; set; }
        /// <summary>
        /// Defaults to the system clock until another TimeProvider is assigned.
        /// </summary>
        public TimeProvider Clock { get; set; } = TimeProvider.System;
        /// <summary>
        /// Defaults to a TaskRunBackgroundWork created together with the fabric, one per fabric
        /// instance.
        /// </summary>
        public IBackgroundWork BackgroundWork { get; set; } = new TaskRunBackgroundWork();

        /// <summary>
        /// Builds an oscillator view model bound to the given oscillator id, program id and faders;
        /// the logger and timing provider are forwarded as given, while store, dispatcher and undo
        /// dispatch come from this fabric's properties.
        /// </summary>
        public IOscillatorViewModel GetOscillatorViewModel(
        Guid oscillatorId,
        Guid programId,
        IEnumerable<IFaderViewModel> faders,
        IRalbenorLogger logger,
        ITimingProvider timingProvider)
        {
            // Fail-fast if critical dependencies aren't set
            if (ConfigurationStore == null)
                throw new InvalidOperationException(
                    "ConfigurationStore must be set before creating OscillatorViewModels. " +
                    "Ensure Fabric.ConfigurationStore is wired during initialization.");

            // Checked after ConfigurationStore, so when both are missing the exception names
            // ConfigurationStore.
            if (Dispatcher == null)
                throw new InvalidOperationException(
                    "Dispatcher must be set before creating OscillatorViewModels. " +
                    "Ensure Fabric.Dispatcher is wired during initialization.");

            // A new instance on every call; two calls with the same ids give two separate view
            // models.
            return new OscillatorViewModel(
                ConfigurationStore,
                Dispatcher,
                oscillatorId,
                programId,
                faders,
                logger,
                timingProvider,
                UndoableDispatch
            );
        }
        /// <summary>
        /// Builds one fader whose channel metadata is derived from its name alone. Example: "RED"
        /// gives ChannelType.RED with Is16BitFine false and Is16BitCoarse true; "RED FINE" gives
        /// RED with fine true and coarse false; "WHITE" gives WHITE with both flags false, because
        /// the exact names WHITE and AMBER are excluded from the coarse flag.
        /// </summary>
        private static IFaderViewModel GetFaderViewModel(string name, ILocalizationViewModel localizationViewModel)
        {
            ChannelType  channelType = MapNameToChannelType(name);
            // Any name containing FINE, in any case, counts as the fine half of a 16-bit pair.
            bool         isFine      = name.Contains("FINE", StringComparison.OrdinalIgnoreCase);
            // Type is set to "RGB" for every fader, white and amber ones included.
            var settings = new DmxChannelConfigViewModel
            {
                Name        = name,
                Type        = "RGB",
                ChannelType = channelType,
                Metadata = new ChannelMetadata
                {
                    Name           = name,
                    ChannelType    = channelType,
                    Is16BitFine    = isFine,
                    Is16BitCoarse  = !isFine && name != "WHITE" && name != "AMBER",
                }
            };
            // Each fader gets its own new RalbenorDataConverter and a fixed range of 0 to 255, the
            // span of one 8-bit channel value.
            return new FaderViewModel(new RalbenorDataConverter(), localizationViewModel) { Settings = settings, MappingName = name, Minimum = 0, Maximum = 255};
        }
        /// <summary>
        /// Maps a channel name to its colour, ignoring case and a fine marker.
        /// </summary>
        private static ChannelType MapNameToChannelType(string name)
        {
            // Only " FINE" with a leading space is removed, so "red fine" becomes "RED", while
            // "REDFINE" stays as it is and falls through to UNKNOWN.
            string  cleaned = name.Replace(" FINE", "", StringComparison.OrdinalIgnoreCase).Trim().ToUpperInvariant();
            // Names outside the eight listed colours map to UNKNOWN instead of throwing.
            return cleaned switch
            {
                "RED"     => ChannelType.RED,
                "GREEN"   => ChannelType.GREEN,
                "BLUE"    => ChannelType.BLUE,
                "WHITE"   => ChannelType.WHITE,
                "AMBER"   => ChannelType.AMBER,
                "CYAN"    => ChannelType.CYAN,
                "MAGENTA" => ChannelType.MAGENTA,
                "YELLOW"  => ChannelType.YELLOW,
                _         => ChannelType.UNKNOWN
            };
        }
        /// <summary>
        /// Returns the faders for one pixel in the channel order its ordering names: one per colour
        /// for Single, and each coarse fader followed by its fine one for Double. Example: (GRB,
        /// Double) gives green, green fine, red, red fine, blue, blue fine, six faders; (RGBAW,
        /// Single) gives five.
        /// </summary>
        public IEnumerable<IFaderViewModel> GetFadersForPixel(
            PixelOrderingType pixelOrderingType,
            FaderSize faderSize,
            ILocalizationViewModel localizationViewModel)
        {
            // All ten faders are built on every call, whichever ones the ordering uses, so each
            // call returns fresh instances that no other pixel shares.
            IFaderViewModel red   = GetFaderViewModel("RED",          localizationViewModel);
            IFaderViewModel rFine = GetFaderViewModel("RED FINE",     localizationViewModel);
            IFaderViewModel green = GetFaderViewModel("GREEN",        localizationViewModel);
            IFaderViewModel gFine = GetFaderViewModel("GREEN FINE",   localizationViewModel);
            IFaderViewModel blue  = GetFaderViewModel("BLUE",         localizationViewModel);
            IFaderViewModel bFine = GetFaderViewModel("BLUE FINE",    localizationViewModel);
            IFaderViewModel white = GetFaderViewModel("WHITE",        localizationViewModel);
            IFaderViewModel wFine = GetFaderViewModel("WHITE FINE",   localizationViewModel);
            IFaderViewModel amber = GetFaderViewModel("AMBER",        localizationViewModel);
            IFaderViewModel aFine = GetFaderViewModel("AMBER FINE",   localizationViewModel);

            // Any ordering and size pair not listed, including any FaderSize other than Single or
            // Double, throws NotSupportedException naming both values.
            return (pixelOrderingType, faderSize) switch
            {
                (PixelOrderingType.RGB, FaderSize.Single)        => [red,   green, blue],
                (PixelOrderingType.RGB, FaderSize.Double)        => [red,   rFine, green, gFine, blue, bFine],
                (PixelOrderingType.RBG, FaderSize.Single)        => [red,   blue,  green],
                (PixelOrderingType.RBG, FaderSize.Double)        => [red,   rFine, blue,  bFine, green, gFine],
                (PixelOrderingType.GRB, FaderSize.Single)        => [green, red,   blue],
                (PixelOrderingType.GRB, FaderSize.Double)        => [green, gFine, red,   rFine, blue,  bFine],
                (PixelOrderingType.GBR, FaderSize.Single)        => [green, blue,  red],
                (PixelOrderingType.GBR, FaderSize.Double)        => [green, gFine, blue,  bFine, red,   rFine],
                (PixelOrderingType.BRG, FaderSize.Single)        => [blue,  red,   green],
                (PixelOrderingType.BRG, FaderSize.Double)        => [blue,  bFine, red,   rFine, green, gFine],
                (PixelOrderingType.BGR, FaderSize.Single)        => [blue,  green, red],
                (PixelOrderingType.BGR, FaderSize.Double)        => [blue,  bFine, green, gFine, red,   rFine],
                (PixelOrderingType.RGBW, FaderSize.Single)       => [red,   green, blue,  white],
                (PixelOrderingType.RGBW, FaderSize.Double)       => [red,   rFine, green, gFine, blue,  bFine, white, wFine],
                (PixelOrderingType.RGWB, FaderSize.Single)       => [red,   green, white, blue],
                (PixelOrderingType.RGWB, FaderSize.Double)       => [red,   rFine, green, gFine, white, wFine, blue,  bFine],
                (PixelOrderingType.RWGB, FaderSize.Single)       => [red,   white, green, blue],
                (PixelOrderingType.RWGB, FaderSize.Double)       => [red,   rFine, white, wFine, green, gFine, blue,  bFine],
                (PixelOrderingType.RWBG, FaderSize.Single)       => [red,   white, blue,  green],
                (PixelOrderingType.RWBG, FaderSize.Double)       => [red,   rFine, white, wFine, blue,  bFine, green, gFine],
                (PixelOrderingType.RBGW, FaderSize.Single)       => [red,   blue,  green, white],
                (PixelOrderingType.RBGW, FaderSize.Double)       => [red,   rFine, blue,  bFine, green, gFine, white, wFine],
                (PixelOrderingType.RBWG, FaderSize.Single)       => [red,   blue,  white, green],
                (PixelOrderingType.RBWG, FaderSize.Double)       => [red,   rFine, blue,  bFine, white, wFine, green, gFine],
                (PixelOrderingType.GRBW, FaderSize.Single)       => [green, red,   blue,  white],
                (PixelOrderingType.GRBW, FaderSize.Double)       => [green, gFine, red,   rFine, blue,  bFine, white, wFine],
                (PixelOrderingType.GRWB, FaderSize.Single)       => [green, red,   white, blue],
                (PixelOrderingType.GRWB, FaderSize.Double)       => [green, gFine, red,   rFine, white, wFine, blue,  bFine],
                (PixelOrderingType.GWRB, FaderSize.Single)       => [green, white, red,   blue],
                (PixelOrderingType.GWRB, FaderSize.Double)       => [green, gFine, white, wFine, red,   rFine, blue,  bFine],
                (PixelOrderingType.GWBR, FaderSize.Single)       => [green, white, blue,  red],
                (PixelOrderingType.GWBR, FaderSize.Double)       => [green, gFine, white, wFine, blue,  bFine, red,   rFine],
                (PixelOrderingType.GBRW, FaderSize.Single)       => [green, blue,  red,   white],
                (PixelOrderingType.GBRW, FaderSize.Double)       => [green, gFine, blue,  bFine, red,   rFine, white, wFine],
                (PixelOrderingType.GBWR, FaderSize.Single)       => [green, blue,  white, red],
                (PixelOrderingType.GBWR, FaderSize.Double)       => [green, gFine, blue,  bFine, white, wFine, red,   rFine],
                (PixelOrderingType.BRGW, FaderSize.Single)       => [blue,  red,   green, white],
                (PixelOrderingType.BRGW, FaderSize.Double)       => [blue,  bFine, red,   rFine, green, gFine, white, wFine],
                (PixelOrderingType.BRWG, FaderSize.Single)       => [blue,  red,   white, green],
                (PixelOrderingType.BRWG, FaderSize.Double)       => [blue,  bFine, red,   rFine, white, wFine, green, gFine],
                (PixelOrderingType.BGRW, FaderSize.Single)       => [blue,  green, red,   white],
                (PixelOrderingType.BGRW, FaderSize.Double)       => [blue,  bFine, green, gFine, red,   rFine, white, wFine],
                (PixelOrderingType.BGWR, FaderSize.Single)       => [blue,  green, white, red],
                (PixelOrderingType.BGWR, FaderSize.Double)       => [blue,  bFine, green, gFine, white, wFine, red,   rFine],
                (PixelOrderingType.BWRG, FaderSize.Single)       => [blue,  white, red,   green],
                (PixelOrderingType.BWRG, FaderSize.Double)       => [blue,  bFine, white, wFine, red,   rFine, green, gFine],
                (PixelOrderingType.BWGR, FaderSize.Single)       => [blue,  white, green, red],
                (PixelOrderingType.BWGR, FaderSize.Double)       => [blue,  bFine, white, wFine, green, gFine, red,   rFine],
                (PixelOrderingType.WRGB, FaderSize.Single)       => [white, red,   green, blue],
                (PixelOrderingType.WRGB, FaderSize.Double)       => [white, wFine, red,   rFine, green, gFine, blue,  bFine],
                (PixelOrderingType.WRBG, FaderSize.Single)       => [white, red,   blue,  green],
                (PixelOrderingType.WRBG, FaderSize.Double)       => [white, wFine, red,   rFine, blue,  bFine, green, gFine],
                (PixelOrderingType.WGRB, FaderSize.Single)       => [white, green, red,   blue],
                (PixelOrderingType.WGRB, FaderSize.Double)       => [white, wFine, green, gFine, red,   rFine, blue,  bFine],
                (PixelOrderingType.WGBR, FaderSize.Single)       => [white, green, blue,  red],
                (PixelOrderingType.WGBR, FaderSize.Double)       => [white, wFine, green, gFine, blue,  bFine, red,   rFine],
                (PixelOrderingType.WBRG, FaderSize.Single)       => [white, blue,  red,   green],
                (PixelOrderingType.WBRG, FaderSize.Double)       => [white, wFine, blue,  bFine, red,   rFine, green, gFine],
                (PixelOrderingType.WBGR, FaderSize.Single)       => [white, blue,  green, red],
                (PixelOrderingType.WBGR, FaderSize.Double)       => [white, wFine, blue,  bFine, green, gFine, red,   rFine],
                (PixelOrderingType.RGBAW, FaderSize.Single)      => [red,   green, blue,  amber, white],
                (PixelOrderingType.RGBAW, FaderSize.Double)      => [red,   rFine, green, gFine, blue,  bFine, amber, aFine, white, wFine],
                (PixelOrderingType.RGBWA, FaderSize.Single)      => [red,   green, blue,  white, amber],
                (PixelOrderingType.RGBWA, FaderSize.Double)      => [red,   rFine, green, gFine, blue,  bFine, white, wFine, amber, aFine],
                _                                                 => throw new NotSupportedException($"order: {pixelOrderingType}, size: {faderSize}")
            };
        }

        /// <summary>
        /// Yields the faders of pixelCount pixels back to back, so the total is pixelCount times
        /// the per-pixel count: RGBW with Double and 3 pixels gives 3 × 8 = 24 faders. A pixelCount
        /// of 0 yields nothing.
        /// </summary>
        public IEnumerable<IFaderViewModel> CreateFaders(
            PixelOrderingType pixelOrderingType,
            FaderSize faderSize,
            ILocalizationViewModel localizationViewModel,
            uint pixelCount)
        {
            // The iterator runs lazily: nothing is built until the result is enumerated, an
            // unsupported ordering throws only then, and enumerating the result twice builds a
            // second, distinct set of faders.
            uint count = 0;
            while (count < pixelCount)
            {
                // Called once per pixel, so every pixel owns separate view model instances.
                IEnumerable<IFaderViewModel> faders = GetFadersForPixel(pixelOrderingType, faderSize, localizationViewModel);
                foreach (IFaderViewModel fader in faders)
                {
                    yield return fader;
                }
                count++;
            }
        }

        /// <summary>
        /// A new converter on each call, with no state shared with earlier ones.
        /// </summary>
        public IMidiEventValueToClickConverter CreateMidiEventValueToClickConverter()
        {
            return new MidiEventValueToClickConverter();

        }

        public IPointPositionManager CreatePointPositionManager()
        {
            return new PointPositionManager();
        }

        /// <summary>
        /// Builds its own PointPositionManager instead of reusing one from an earlier
        /// CreatePointPositionManager call.
        /// </summary>
        public ILedSnappingService CreateLedSnappingService()
        {
            return new LedSnappingService(CreatePointPositionManager());
        }

        /// <summary>
        /// Both keyboard getters return the same singleton, so the assistant and the provider are
        /// one object.
        /// </summary>
        public IKeyboardAssistant GetKeyboardAssistant()
        {
            return AvaloniaKeyboardProvider.Instance;
        }

        public IKeyboardProvider GetKeyboardProvider()
        {
            return AvaloniaKeyboardProvider.Instance;
        }
    }
}
