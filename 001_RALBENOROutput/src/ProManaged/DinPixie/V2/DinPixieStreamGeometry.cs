using System;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>The wire geometry of the V2 pixel stream.</summary>
/// <param name="Pixels">Pixel count.</param>
/// <param name="ColoursPerPixel">Colours per pixel.</param>
/// <param name="BytesPerColour">Bytes per colour.</param>
public sealed record DinPixieStreamGeometry(int Pixels, int ColoursPerPixel, int BytesPerColour)
{
	/// <summary>DMX slots available per universe.</summary>
	public const int SlotsPerUniverse = 512;

	/// <summary>Slots per pixel.</summary>
	public int SlotsPerPixel
		=> ColoursPerPixel * BytesPerColour;

	/// <summary>Pixels that fit in one universe.</summary>
	public int PixelsPerUniverse
		=> SlotsPerUniverse / SlotsPerPixel;

	/// <summary>Universes in the stream.</summary>
	public int Universes
		=> (Pixels + PixelsPerUniverse - 1) / PixelsPerUniverse;

	/// <summary>Slots in the given universe (0-based).</summary>
	/// <param name="universe">Universe index.</param>
	public int SlotsIn(int universe)
		=> Math.Clamp(Pixels - universe * PixelsPerUniverse, 0, PixelsPerUniverse) * SlotsPerPixel;
}
