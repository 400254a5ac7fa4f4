/*
 * Holds the settings of a DinPixie driver board as reactive properties generated from the private
 * fields, with no logic of its own. Start addresses and pixel counts are plain ushort values, and
 * the other settings are LocalizedValue wrappers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Models;
using RALBENOR.Output.ProManaged.DinPixie;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Data.ViewModels
{
    public partial class PixieDriverParametersViewModel : ReactiveObject, IPixieDriverParametersViewModel
    {
        [Reactive] private LocalizedValue<BoardPersonality> boardPersonality;
        [Reactive] private ushort dmx1StartAddress;
        [Reactive] private ushort dmx2StartAddress;

        /// <summary>
        /// The only LocalizedValue field given a starting instance, with value 0 and empty text;
        /// the others keep their default until set.
        /// </summary>
        [Reactive] private LocalizedValue<byte>
            ledPatchSize = new LocalizedValue<byte>(0, String.Empty, null);

        [Reactive] private LocalizedValue<byte> ledStripType;
        [Reactive] private LocalizedValue<NoYesType> startStoredShowOnLossOfDmx;
        [Reactive] private LocalizedValue<NoYesType> blackoutAllLedStripsOnLossOfDmx;
        [Reactive] private LocalizedValue<PixelOrderingType> outputPixelOrder;
        [Reactive] private ushort dmxPixelCountForOutput1;
        [Reactive] private ushort dmxPixelCountForOutput2;
    }
}
