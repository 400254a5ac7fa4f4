/*
 * Builds an LED mapping scene state from an RHI scene content source, its selection flag, the LED
 * square size, and the horizontal and vertical resolution.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Rendering.Sources.Rhi;

namespace RALBENOR.Utils.Converters;

public interface ILedMappingSceneStateConverter
{
	LedMappingSceneState ConvertFromRhiSceneSource(RhiSceneContentSource contentSource, bool selected, double ledSquareSize, uint resolutionHorizontal, uint resolutionVertical);
}
