using System.Collections.Immutable;
using RALBENOR.Data;

namespace RALBENOR.Utils;

/// <summary>Value helpers: lists compared by content, 4-digit comparisons, bits and frame rates.</summary>
public static partial class Utils
{
    /// <summary>Wraps the list so that it compares equal to any list with the same items in order.</summary>
    public static ImmutableListWithValueSemantics<T> WithValueSemantics<T>(this IImmutableList<T> list) =>
        list as ImmutableListWithValueSemantics<T> ?? new ImmutableListWithValueSemantics<T>(list);

    /// <summary>Wraps the array so that it compares equal to any array with the same items in order.</summary>
    public static ImmutableArrayWithValueSemantics<T> WithValueSemantics<T>(this ImmutableArray<T> array) =>
        new(array);

    /// <summary>True when the two values agree to 4 decimal places.</summary>
    public static bool Equals4DigitPrecision(this double a, double b) => Math.Abs(a - b) < 0.0001;

    public static bool GetBit(byte value, int bit) => (value & (1 << bit)) != 0;

    public static bool IsBitSet(ushort value, int bit) => (value & (1 << bit)) != 0;

    public static byte SetBit(byte value, int bit, bool set) =>
        (byte)(set ? value | (1 << bit) : value & ~(1 << bit));

    /// <summary>The frame rate whose frames last <paramref name="milliseconds"/>.</summary>
    public static byte ConvertMillisecondsToFps(int milliseconds) => (byte)(1000 / milliseconds);

    /// <summary>How long one frame lasts at <paramref name="fps"/> frames a second.</summary>
    public static int ConvertFpsToMsInFrame(int fps) => 1000 / fps;
}
