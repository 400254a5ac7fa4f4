/*
 * Describes a circle position as a line position plus a RelativeRadius, with value equality,
 * hashing and printing that first run the base record's versions and then add the radius.
 */
using System.Collections.Generic;
using System.Text;

namespace RALBENOR.Data.Models.State.LedMapping;

public sealed record CirclePositionDescription : LinePositionDescription
{
    public double RelativeRadius { get; init; }

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(CirclePositionDescription));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(" ");
        }

        builder.Append("}");
        return builder.ToString();
    }

    /// <summary>
    /// Base members come first and ", " is added only if the base printed something, giving e.g.
    /// "..., RelativeRadius = 0.5".
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append(nameof(RelativeRadius));
        builder.Append(" = ");
        // Formats with the current culture, so the decimal separator can differ between machines.
        builder.Append(RelativeRadius.ToString());
        return true;
    }

    public override int GetHashCode() => (base.GetHashCode() * -1521134295) + EqualityComparer<double>.Default.GetHashCode(RelativeRadius);

    /// <summary>
    /// Equal only if the base parts match and the radii are equal; EqualityComparer&lt;double&gt;
    /// treats NaN as equal to NaN, unlike ==.
    /// </summary>
    public bool Equals(CirclePositionDescription? other) => ReferenceEquals(this, other) || (other is not null && base.Equals(other) && EqualityComparer<double>.Default.Equals(RelativeRadius, other.RelativeRadius));

    /// <summary>
    /// With-expressions copy through this constructor, so any new field must be copied here too.
    /// </summary>
    private CirclePositionDescription(CirclePositionDescription original) : base(original)
    {
        RelativeRadius = original.RelativeRadius;
    }
}
