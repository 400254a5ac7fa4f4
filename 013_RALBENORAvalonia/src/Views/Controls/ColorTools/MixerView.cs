using System.Drawing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Line = Avalonia.Controls.Shapes.Line;
using Point = Avalonia.Point;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Colors = Avalonia.Media.Colors;
using Color = Avalonia.Media.Color;

namespace RALBENOR.Avalonia.Views.Controls.ColorTools;
