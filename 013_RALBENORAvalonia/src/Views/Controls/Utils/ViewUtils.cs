/*
 * Builds Avalonia Path shapes from plain geometry: a single straight line, a filled circle, and
 * rectangles with optional fill, dashes and rotation. Each method returns a new Path with its
 * brush, stroke thickness and geometry already set.
 */
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Media;

namespace RALBENOR.Avalonia.Views.Controls.Utils {
    public static class ViewUtils {
        /// <summary>
        /// The path is given the stated width and height and aligned top-left, so the start and end
        /// points are in the path's own coordinates.
        /// </summary>
        public static Path BuildLine(Point startPoint, Point endPoint, double width, double height, double thickness, IBrush color, bool dash = false) {
            var line = new Path {
                StrokeDashArray = dash ? [4, 4] : [4, 0],
                StrokeThickness = thickness,
                Stroke = color,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
                Width = width,
                Height = height,
                Margin = new Thickness(0)
            };
            
            var pathFigure = new PathFigure {
                StartPoint = startPoint,
                IsClosed = false
            };

            var lineSegment = new LineSegment {
                Point = endPoint
            };

            pathFigure.Segments?.Add(lineSegment);

            var pathFigures = new PathFigures {
                pathFigure
            };
            
            line.Data = new PathGeometry {
                Figures = pathFigures
            };
            
            return line;
        }
        
        /// <summary>
        /// The ellipse's bounding square is centred on center with side 2 * radius. The same brush
        /// fills and strokes it, and the path is centred in its parent.
        /// </summary>
        public static Path BuildCircle(Point center, double radius, double width, double height, double thickness, IBrush color) {
            var size = 2 * radius;

            var circle = new Path {
                StrokeThickness = thickness,
                Fill = color,
                Stroke = color,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Width = width,
                Height = height
            };

            circle.Data = new EllipseGeometry(
                new Rect(center.X - radius, center.Y - radius, size, size)
            );

            return circle;
        }

        public static Path BuildRectangle(Rect rect, IBrush color, bool fill) {
            var geom = new RectangleGeometry(rect);
            
            var rectangle = new Path {
                Stroke = color,
                StrokeThickness = 1,
                Data = geom
            };

            // With fill false, only the one-pixel outline is drawn.
            rectangle.Fill = fill ? color : null;
            
            return rectangle;
        }

        public static Path BuildRectangle(Rect rect, double borderThickness, IBrush color, IBrush fillColor, double[] stroke = null, double angle = 0) {
            var geom = new RectangleGeometry(rect);
            var rectangle = new Path {
                Stroke = color,
                StrokeThickness = borderThickness,
                Data = geom,
                Fill = fillColor,
                StrokeDashArray = stroke?.Any() == true ? [..stroke] : null,
                RenderTransform = new RotateTransform(angle, rect.Width / 2, rect.Height / 2)
            };
            
            return rectangle;
        }
    }
}
