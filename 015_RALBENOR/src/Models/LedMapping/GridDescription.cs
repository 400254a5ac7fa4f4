/*
 * Describes a grid of positions as a value that cannot change after initialization: an origin, a
 * rotation, column and row counts and spacings, the direction of the first row and of the rows
 * after it, and an ordering. Equality, hashing and the operators check the type first and then
 * compare all ten properties. ToString lists the properties through PrintMembers, and Copy clones
 * an instance through a private constructor that assigns each property.
 */
using RALBENOR.Data.Models.State.LedMapping;
using System;
using System.Collections.Generic;
using System.Text;
using RALBENOR.Models.Enums;

#pragma warning disable CS8509

namespace RALBENOR.Models.LedMapping
{
    public sealed class GridDescription : IPositionDescription, IEquatable<GridDescription>
    {
        #region Control properties

        private Type EqualityContract => typeof(GridDescription);

        #endregion

        #region Constructors

        public GridDescription()
        {
        }

        #endregion

        #region Public properties
        
        public double RotationDegrees { get; init; }
        public double RelativeX { get; init; }
        public double RelativeY { get; init; }
        /// <summary>
        /// Being unsigned, a count can never be negative, and nothing in this class rejects zero.
        /// </summary>
        public uint ColumnCount { get; init; }
        public uint RowCount { get; init; }
        public double ColumnSpacing { get; init; }
        public double RowSpacing { get; init; }
        public FirstRowDirection FirstRowDirection { get; init; }
        public NextRowsDirection NextRowsDirection { get; init; }
        public Order Order { get; init; }
        
        #endregion

        #region Overrided methods

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(nameof(GridDescription));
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

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append($"RotationDegrees = {RotationDegrees}");
            builder.Append($"RelativeX = {RelativeX}");
            builder.Append($"RelativeY = {RelativeY}");
            builder.Append($"ColumnCount = {ColumnCount}");
            builder.Append($"RowCount = {RowCount}");
            builder.Append($"ColumnSpacing = {ColumnSpacing}");
            builder.Append($"RowSpacing = {RowSpacing}");
            builder.Append($"FirstRowDirection = {FirstRowDirection}");
            builder.Append($"NextRowsDirection = {NextRowsDirection}");
            builder.Append($"Order = {Order}");
            return true;
        }

        public static bool operator !=(GridDescription left, GridDescription right) => !(left == right);

        /// <summary>
        /// Two nulls are equal, and a null left side against a non-null right is unequal; any other
        /// case falls to Equals, which returns false for a null right side.
        /// </summary>
        public static bool operator ==(GridDescription left, GridDescription right)
        {
            if (left is null)
            {
                return right is null;
            }

            return left.Equals(right);
        }

        /// <summary>
        /// Combines the type hash and then each property hash in declaration order, multiplying the
        /// running value by the constant before adding the next hash. A property added to the class
        /// must be added both here and in Equals, so that equal instances still hash alike.
        /// </summary>
        public override int GetHashCode() => (((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(RotationDegrees)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(RelativeX)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(RelativeY)) * -1521134295 + EqualityComparer<UInt32>.Default.GetHashCode(ColumnCount)) * -1521134295 + EqualityComparer<UInt32>.Default.GetHashCode(RowCount)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(ColumnSpacing)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(RowSpacing)) * -1521134295 + EqualityComparer<FirstRowDirection>.Default.GetHashCode(FirstRowDirection)) * -1521134295 + EqualityComparer<NextRowsDirection>.Default.GetHashCode(NextRowsDirection)) * -1521134295 + EqualityComparer<Order>.Default.GetHashCode(Order);

        public override bool Equals(object? obj) => Equals(obj as GridDescription);

        /// <summary>
        /// Stops at the first mismatch; enums are compared by their underlying values, and doubles
        /// by their Equals method, so two NaN values count as equal.
        /// </summary>
        public bool Equals(GridDescription? other) => !(other is null) && EqualityContract == other.EqualityContract && EqualityComparer<double>.Default.Equals(RotationDegrees, other.RotationDegrees) && EqualityComparer<double>.Default.Equals(RelativeX, other.RelativeX) && EqualityComparer<double>.Default.Equals(RelativeY, other.RelativeY) && EqualityComparer<UInt32>.Default.Equals(ColumnCount, other.ColumnCount) && EqualityComparer<UInt32>.Default.Equals(RowCount, other.RowCount) && EqualityComparer<double>.Default.Equals(ColumnSpacing, other.ColumnSpacing) && EqualityComparer<double>.Default.Equals(RowSpacing, other.RowSpacing) && EqualityComparer<FirstRowDirection>.Default.Equals(FirstRowDirection, other.FirstRowDirection) && EqualityComparer<NextRowsDirection>.Default.Equals(NextRowsDirection, other.NextRowsDirection) && EqualityComparer<Order>.Default.Equals(Order, other.Order);

        public GridDescription Copy() => new(this);

        /// <summary>
        /// Every property must be assigned here, because any property left out keeps its default
        /// value in the copy, and the copy would then compare unequal to its source.
        /// </summary>
        private GridDescription(GridDescription original)
        {
            RotationDegrees = original.RotationDegrees;
            RelativeX = original.RelativeX;
            RelativeY = original.RelativeY;
            ColumnCount = original.ColumnCount;
            RowCount = original.RowCount;
            ColumnSpacing = original.ColumnSpacing;
            RowSpacing = original.RowSpacing;
            FirstRowDirection = original.FirstRowDirection;
            NextRowsDirection = original.NextRowsDirection;
            Order = original.Order;
        }

        #endregion
    }
}
