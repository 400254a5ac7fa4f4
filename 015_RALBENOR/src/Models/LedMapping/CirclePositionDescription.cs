/*
 * Describes a circle by a relative center, a relative radius and an integer rotation angle, with
 * values fixed once initialization ends. Equality, hashing and the == and != operators all compare
 * the same four properties, so two instances are equal exactly when every property matches. Copy
 * builds a new instance through a private constructor that copies each property.
 */
using RALBENOR.Data.Models.State.LedMapping;
using System;
using System.Collections.Generic;
using System.Text;

#pragma warning disable CS8509

namespace RALBENOR.Models.LedMapping
{
    public sealed class CirclePositionDescription : IPositionDescription, IEquatable<CirclePositionDescription>
    {
        #region Control properties

        /// <summary>
        /// The exact type is the first term in both equality and hashing; because the class is
        /// sealed, any non-null operand that reaches Equals has this same type.
        /// </summary>
        private Type EqualityContract => typeof(CirclePositionDescription);

        #endregion

        #region Constructors

        public CirclePositionDescription()
        {
        }

        #endregion

        #region Public properties

        public double RelativeCenterX { get; init; }
        public double RelativeCenterY { get; init; }
        public double RelativeRadius { get; init; }
        public int RotateAngle { get; init; }

        #endregion

        #region Overrided methods

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(nameof(CirclePositionDescription));
            sb.Append("{");
            if (PrintMembers(sb))
            {
                sb.Append(' ');
            }
            sb.Append("}");
            return sb.ToString();
        }

        #endregion

        #region Equality

        bool PrintMembers(StringBuilder builder)
        {
            builder.Append($"RelativeCenterX = {RelativeCenterX}");
            builder.Append($"RelativeCenterY = {RelativeCenterY}");
            builder.Append($"RelativeRadius = {RelativeRadius}");
            builder.Append($"RotateAngle = {RotateAngle}");
            return true;
        }

        public static bool operator !=(CirclePositionDescription left, CirclePositionDescription right) => !(left == right);

        /// <summary>
        /// Two nulls are equal, and a null left side against a non-null right is unequal; any other
        /// case falls to Equals, which returns false for a null right side.
        /// </summary>
        public static bool operator ==(CirclePositionDescription left, CirclePositionDescription right)
        {
            if (left is null)
            {
                return right is null;
            }

            return left.Equals(right);
        }

        /// <summary>
        /// Combines the type hash and each property hash in declaration order: each step multiplies
        /// the running value by the constant and adds the next hash, so swapping two values
        /// generally changes the result.
        /// </summary>
        public override int GetHashCode() => (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(RelativeCenterX)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(RelativeCenterY)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(RelativeRadius)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(RotateAngle);

        public override bool Equals(object? obj) => Equals(obj as CirclePositionDescription);

        /// <summary>
        /// Doubles are compared with their Equals method rather than ==, so two NaN values count as
        /// equal.
        /// </summary>
        public bool Equals(CirclePositionDescription? other) => !(other is null) && EqualityContract == other.EqualityContract && EqualityComparer<double>.Default.Equals(RelativeCenterX, other.RelativeCenterX) && EqualityComparer<double>.Default.Equals(RelativeCenterY, other.RelativeCenterY) && EqualityComparer<double>.Default.Equals(RelativeRadius, other.RelativeRadius) && EqualityComparer<int>.Default.Equals(RotateAngle, other.RotateAngle);

        public CirclePositionDescription Copy() => new(this);

        /// <summary>
        /// Init-only properties may be assigned here because this is a constructor, and all four
        /// are value types, so the copy shares no state with its source.
        /// </summary>
        private CirclePositionDescription(CirclePositionDescription original)
        {
            RelativeCenterX = original.RelativeCenterX;
            RelativeCenterY = original.RelativeCenterY;
            RelativeRadius = original.RelativeRadius;
            RotateAngle = original.RotateAngle;
        }

        #endregion
    }
}
