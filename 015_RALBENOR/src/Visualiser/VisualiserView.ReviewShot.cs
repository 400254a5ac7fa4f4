/*
 * Adds value equality and a six-flag unpacking method to the nested ReviewShot struct, and
 * declares the DrawnRigging record struct beside it. Equals and GetHashCode read the same six
 * members, so shots that compare equal also hash alike, as dictionaries and sets need. Unpack
 * reads six further members that neither equality method touches.
 */
using System;
using Avalonia.Controls;
using Avalonia.Rendering;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Visualiser.Pipeline;

namespace RALBENOR.Visualiser
{
    public sealed partial class VisualiserView : Control, ICustomHitTest, IVisualiserScreen, IDragSurface, IRendererDrawn, IMeasuresSteadiness
    {
        /// <summary>
        /// As a record struct it compares equal when all four positional values match.
        /// </summary>
        internal readonly record struct DrawnRigging(int Clamps, bool OnBrackets, bool OnTheSideItFaces, bool AlongTheTruss);

        internal readonly partial struct ReviewShot : IEquatable<ReviewShot>
        {
            public override int GetHashCode()
            {
                // Overflow wraps here rather than throwing in a checked build; with member hashes
                // 1 then 0, the second step gives -1521134295.
                unchecked
                {
                    int hash = gxc.GetHashCode();
                    hash = hash * -1521134295 + gxd.GetHashCode();
                    hash = hash * -1521134295 + c.GetHashCode();
                    hash = hash * -1521134295 + d.GetHashCode();
                    hash = hash * -1521134295 + e.GetHashCode();
                    hash = hash * -1521134295 + f.GetHashCode();
                    return hash;
                }
            }

            public override bool Equals(object obj)
            {
                // Anything that is not a ReviewShot, null included, yields false; a boxed
                // ReviewShot goes on to the typed overload.
                return obj is ReviewShot other && Equals(other);
            }

            public bool Equals(ReviewShot other)
            {
                return gxc == other.gxc
                    && gxd == other.gxd
                    && c == other.c
                    && d == other.d
                    && e == other.e
                    && f == other.f;
            }

            /// <summary>
            /// Outputs come in a fixed first-to-sixth order, so callers must match positions
            /// exactly.
            /// </summary>
            public void Unpack(out bool first, out bool second, out bool third, out bool fourth, out bool fifth, out bool sixth)
            {
                first = g;
                second = h;
                third = i;
                fourth = j;
                fifth = k;
                sixth = l;
            }
        }
    }
}
