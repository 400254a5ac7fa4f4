/*
 * Stores the settings for laying out a grid of positions: a relative origin, a rotation, column
 * and row counts with their spacing, and three enum choices named FirstRowDirection,
 * NextRowsDirection and Order. Every value sits in a private field behind a plain get and set with
 * no checks, so whatever is assigned is kept as is. Because PositionDescriptionStore lists this
 * class in its XmlInclude attributes, it can be written wherever the base type is declared.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Models.Enums;
using RALBENOR.Models.LedMapping;

namespace RALBENOR.Data.Models.Store.LedMapping
{
    public sealed class GridDescriptionStore : PositionDescriptionStore
    {
        private double relativeX;
        private double relativeY;
        private double rotationDegrees;
        /// <summary>
        /// These counts are unsigned, so negative values cannot be stored, but zero is still
        /// accepted.
        /// </summary>
        private uint columnCount;
        private uint rowCount;
        private double columnSpacing;
        private double rowSpacing;

        private FirstRowDirection firstRowDirection;
        private NextRowsDirection nextRowsDirection;
        private Order order;

        public double RelativeX
        {
            get => relativeX;
            set => relativeX = value;
        }
        public double RelativeY
        {
            get => relativeY;
            set => relativeY = value;
        }


        public double RotationDegrees
        {
            get => rotationDegrees;
            set => rotationDegrees= value;
        }

        public uint ColumnCount
        {
            get => columnCount;
            set => columnCount = value;
        }
        public uint RowCount
        {
            get => rowCount;
            set => rowCount = value;
        }

        public double ColumnSpacing
        {
            get => columnSpacing;
            set => columnSpacing = value;
        }
        public double RowSpacing
        {
            get => rowSpacing;
            set => rowSpacing = value;
        }

        public FirstRowDirection FirstRowDirection
        {
            get => firstRowDirection;
            set => firstRowDirection = value;
        }
        public NextRowsDirection NextRowsDirection
        {
            get => nextRowsDirection;
            set => nextRowsDirection = value;
        }
        public Order Order
        {
            get => order;
            set => order = value;
        }
    }
}
