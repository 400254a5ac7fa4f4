/*
 * Immutable pair of float coordinates with a record-style ToString, value equality on X and Y, and
 * deconstruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RALBENOR.Utils.Diagnostics;

public readonly struct LedPosition : IEquatable<LedPosition>
{
    public float X
    {
        get;
        init;
    }

    public float Y
    {
        get;
        init;
    }

    public LedPosition(float X, float Y)
    {
        this.X = X;
        this.Y = Y;
    }

    /// <summary>
    /// With X 1.5 and Y 2 this yields "LedPosition { X = 1.5, Y = 2 }". The numbers follow the
    /// current culture's format, and the space before the closing brace is always added because
    /// PrintMembers returns true.
    /// </summary>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("LedPosition");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("X = ");
        builder.Append(X.ToString());
        builder.Append(", Y = ");
        builder.Append(Y.ToString());
        return true;
    }

    public static bool operator !=(LedPosition left, LedPosition right)
    {
        return !(left == right);
    }

    public static bool operator ==(LedPosition left, LedPosition right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Multiplies the X hash by a constant and adds the Y hash, so swapped coordinates usually hash
    /// differently.
    /// </summary>
    public override int GetHashCode()
    {
        return (EqualityComparer<float>.Default.GetHashCode(X) * -1521134295) + EqualityComparer<float>.Default.GetHashCode(Y);
    }

    public override bool Equals(object obj)
    {
        return obj is LedPosition && Equals((LedPosition)obj);
    }

    /// <summary>
    /// Uses float.Equals rather than ==, so two NaN coordinates compare equal.
    /// </summary>
    public bool Equals(LedPosition other)
    {
        return EqualityComparer<float>.Default.Equals(X, other.X) && EqualityComparer<float>.Default.Equals(Y, other.Y);
    }

    /// <summary>
    /// Lets callers write var (x, y) = position.
    /// </summary>
    public void Deconstruct(out float X, out float Y)
    {
        X = this.X;
        Y = this.Y;
    }
}
