/*
 * Declares editable pixie driver settings: loss-of-DMX behaviour, board personality, LED strip
 * type, patch size and pixel order, mostly as localized values a view can list.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Output.ProManaged.DinPixie;

namespace RALBENOR.Models;

#nullable enable

public interface IPixieDriverParametersViewModel
{
    LocalizedValue<NoYesType> BlackoutAllLedStripsOnLossOfDmx { get; set; }

    LocalizedValue<BoardPersonality> BoardPersonality { get; set; }

    /// <summary>
    /// These come in pairs per output: outputs 1 and 2 each have a start address and a pixel count.
    /// </summary>
    ushort Dmx1StartAddress { get; set; }
    ushort Dmx2StartAddress { get; set; }

    ushort DmxPixelCountForOutput1 { get; set; }
    ushort DmxPixelCountForOutput2 { get; set; }

    LocalizedValue<byte> LedPatchSize { get; set; }
    LocalizedValue<byte> LedStripType { get; set; }
    LocalizedValue<PixelOrderingType> OutputPixelOrder { get; set; }

    LocalizedValue<NoYesType> StartStoredShowOnLossOfDmx { get; set; }
}
