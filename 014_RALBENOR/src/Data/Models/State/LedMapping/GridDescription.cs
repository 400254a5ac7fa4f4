/*
 * Holds one grid layout as an immutable record whose ten properties map to attributes of a "Grid"
 * XML element, so XmlSerializer reads and writes each value by the attribute name given beside it.
 * Properties are set only during initialization, and ToString turns all ten values into one line
 * of text.
 */
using System.Text;
using System.Xml.Serialization;
using Serilog;
using RALBENOR.Exceptions;
using RALBENOR.Data.Enums;
using RALBENOR.Models.Enums;
using RALBENOR.Models.LedMapping;

namespace RALBENOR.Data.Models.State.LedMapping
{
    /// <summary>
    /// As a sealed record with init-only properties, instances compare by value across all
    /// properties and are changed only by copying, for example with a with-expression.
    /// </summary>
    [Mergeable]
    [XmlRoot("Grid", IsNullable = false)]
    public sealed record GridDescription : IPositionDescription
    {
        [XmlAttribute(AttributeName = "rotationDegrees")]
        public double RotationDegrees { get; init; }
        [XmlAttribute(AttributeName = "relativeX")]
        public double RelativeX { get; init; }
        [XmlAttribute(AttributeName = "relativeY")]
        public double RelativeY { get; init; }
        [XmlAttribute(AttributeName = "columnCount")]
        public uint ColumnCount { get; init; }
        [XmlAttribute(AttributeName = "rowCount")]
        public uint RowCount { get; init; }
        [XmlAttribute(AttributeName = "columnSpacing")]
        public double ColumnSpacing { get; init; }
        [XmlAttribute(AttributeName = "rowSpacing")]
        public double RowSpacing { get; init; }
        [XmlAttribute(AttributeName = "firstRowDirection")]
        public FirstRowDirection FirstRowDirection { get; init; }
        [XmlAttribute(AttributeName = "nextRowsDirection")]
        public NextRowsDirection NextRowsDirection { get; init; }
        [XmlAttribute(AttributeName = "order")]
        public Order Order { get; init; }

        /// <summary>
        /// Replaces the record's default text with a parenthesised, comma-separated name=value
        /// list, e.g. (RelativeX=0.5, RelativeY=0, ColumnCount=4, ...); RotationDegrees is written
        /// after the spacings, not in declaration order.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("(");
            // Numbers are formatted with the current culture, so 0.5 can appear as 0,5 and then
            // blur into the comma separators.
            sb.Append($"{nameof(RelativeX)}={RelativeX.ToString()}");
            sb.Append(", ");
            sb.Append($"{nameof(RelativeY)}={RelativeY.ToString()}");
            sb.Append(", ");
            sb.Append($"{nameof(ColumnCount)}={ColumnCount.ToString()}");
            sb.Append(", ");
            sb.Append($"{nameof(RowCount)}={RowCount.ToString()}");
            sb.Append(", ");
            sb.Append($"{nameof(ColumnSpacing)}={ColumnSpacing.ToString()}");
            sb.Append(", ");
            sb.Append($"{nameof(RowSpacing)}={RowSpacing.ToString()}");
            sb.Append(", ");
            sb.Append($"{nameof(RotationDegrees)}={RotationDegrees.ToString()}");
            sb.Append(", ");
            sb.Append($"{nameof(FirstRowDirection)}={FirstRowDirection.ToString()}");
            sb.Append(", ");
            sb.Append($"{nameof(NextRowsDirection)}={NextRowsDirection.ToString()}");
            sb.Append(", ");
            sb.Append($"{nameof(Order)}={Order.ToString()}");
            sb.Append(")");
            return sb.ToString();
        }
    }
}
