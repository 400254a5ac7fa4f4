using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace RALBENOR.Output.ProManaged.StandaloneShow;
/// <summary>
/// Complete DIN Pixie Play 2 show: binary header + scene records.
///
/// <para>
/// <b>Derived properties</b>
/// </para>
///
/// <list type="table">
///   <listheader><term>Property</term><description>Value</description></listheader>
///   <item><term>ImageLength</term><description>ContentLength padded to the flash word boundary</description></item>
///   <item><term>Universes</term><description>Largest frame count across all scenes</description></item>
/// </list>
/// </summary>
public sealed record DinPixieShow(DinPixieShowHeader Header, IReadOnlyList<DinPixieShowScene> Scenes, int ContentLength)
{
    /// <summary>
    /// ContentLength padded up to the next flash-word boundary.
    /// </summary>
    public int ImageLength => DinPixieShowCodec.PadToWord(ContentLength);

    /// <summary>
    /// Largest frame count across all scenes. Zero when the show has no scenes.
    /// </summary>
    public int Universes
    {
        // This is recomputed on every read by walking all scenes.
        get
        {
            // Enumerable.Max throws InvalidOperationException on an empty sequence, so an empty
            // scene list must return zero here rather than reach the Max call.
            if (Scenes.Count is 0)
                return 0;

            // The value is the frame count of the longest scene. For example, scenes with 3, 7 and
            // 5 frames give 7.
            return Scenes.Max(scene => scene.Frames.Count);
        }
    }
}
