/*
 * Shows a colour wheel with two draggable cursors, low and high, joined by a line, and turns
 * pointer positions into colours held by an IColorManager. On each arrange pass the spectrum
 * ellipse from the template is filled with a bitmap built from ColorWheelHelpers. A press decides
 * which cursor moves, and each press or move converts the point to hue, saturation and lightness
 * and writes it into the manager. The cursors are then placed back from the manager's colours, and
 * the manager notifies its clients. Init must supply the manager first. Without it, presses and
 * moves change no colour.
 */
using System;
using System.Drawing;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace RALBENOR.Avalonia.Views.Controls.ColorTools {
    public class ColorWheel : TemplatedControl, IStyleable {
        Type IStyleable.StyleKey => typeof(ColorWheel);

        /// <summary>
        /// None marks the idle state between drags. SetColor throws NotSupportedException if it is
        /// ever passed None.
        /// </summary>
        private enum MovingType {
            Low,
            Hi,
            All,
            None
        }
        
        private Ellipse _lowEllipse;
        private Ellipse _hiEllipse;
        private Ellipse _spectrumEllipse;
        private Line _line;
        private MovingType _movingType = MovingType.None;
        private bool _isDragging;
        private IColorManager _colorManager;
        /// <summary>
        /// GetParameters never yields a lightness below this, so every point in the outer half of
        /// the radius gets lightness 0.5.
        /// </summary>
        private const double MinLightness = 0.5;

        /// <summary>
        /// Stores both colours in the manager, if there is one, and moves the cursors, but does not
        /// notify clients. The cursors move even without a manager.
        /// </summary>
        public void UpdateColors(Color lowColor, Color hiColor) {
            var cm = _colorManager;
            if (cm != null) {
                cm.LowCurrentColor = lowColor;
                cm.HiCurrentColor = hiColor;
            }
            
            SetCursors(lowColor, _lowEllipse, hiColor, _hiEllipse);
        }

        public ColorWheel() {
            PointerPressed += ColorWheel_PointerPressed;
            PointerMoved += ColorWheel_PointerMoved;
            PointerReleased += ColorWheel_PointerReleased;
        }

        /// <summary>
        /// Takes the spectrum, the two colour cursors and the line between them from the template,
        /// and places the cursors on the current colours.
        /// </summary>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e) {
            base.OnApplyTemplate(e);
            _spectrumEllipse = e.NameScope.Find<Ellipse>("PART_Spectrum");
            _lowEllipse = e.NameScope.Find<Ellipse>("PART_LowCursor");
            _hiEllipse = e.NameScope.Find<Ellipse>("PART_HiCursor");
            _line = e.NameScope.Find<Line>("PART_Line");
            // Cursors are placed here only if Init has already run. Otherwise they keep their
            // template position until the next update.
            if (_colorManager is { } cm) {
                SetCursors(cm.LowCurrentColor, _lowEllipse, cm.HiCurrentColor, _hiEllipse);
            }
        }

        public void Init(IColorManager colorManager) {
            _colorManager = colorManager;
        }

        /// <summary>
        /// Goes through a wheel position, so both low and high become the colour at that point. Hue
        /// and saturation follow the given colour, but lightness comes from the distance to the
        /// centre, not from the colour. Clients are then notified through SetCursors().
        /// </summary>
        public void PickFromUser(Color color) {
            SetColor(GetColorLocation(color), _lowEllipse, MovingType.All);
            SetCursors();
        }

        public bool IsDragging => _isDragging;

        /// <summary>The low and high colours picked on the wheel (default until it has a colour manager).</summary>
        public (Color Low, Color Hi) PickedColors =>
            _colorManager is { } cm ? (cm.LowCurrentColor, cm.HiCurrentColor) : default;

        protected override global::Avalonia.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
            new Automation.RalbenorColorWheelAutomationPeer(this);

        /// <summary>
        /// The spectrum is rebuilt on every arrange pass so the bitmap matches the ellipse's
        /// current pixel size.
        /// </summary>
        protected override global::Avalonia.Size ArrangeOverride(global::Avalonia.Size finalSize) {
            var rv = base.ArrangeOverride(finalSize);
            FillHsvSpectrum();
            return rv;
        }

        private void FillHsvSpectrum() {
            var se = _spectrumEllipse;
            // The size is the ellipse's bounds truncated to whole pixels. Without a spectrum part
            // it is 0 by 0, and no brush is assigned.
            var w = (int) (se?.Bounds.Width ?? 0);
            var h = (int) (se?.Bounds.Height ?? 0);
            var writableBitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            var hsvData = ColorWheelHelpers.GetHsvData(w, h);

            using (var frameBuffer = writableBitmap.Lock()) {
                // The data is copied as raw bytes into the locked frame buffer. It has to fit the
                // buffer's w by h Bgra8888 premultiplied layout.
                System.Runtime.InteropServices.Marshal.Copy(hsvData.ToArray(), 0, frameBuffer.Address, hsvData.Count);
            }
            
            if (se != null) {
                se.Fill = new global::Avalonia.Media.ImageBrush(writableBitmap);
            }
        }

        /// <summary>
        /// Both cursors are moved only when both controls exist. Each is centred on its location by
        /// subtracting half its Width and Height from the attached Canvas position.
        /// </summary>
        private void SetCursors(Color lowColor, Control lowControl, Color hiColor, Control hiControl) {
            var locLow = GetColorLocation(lowColor);
            var locHi = GetColorLocation(hiColor);

            if (lowControl != null && hiControl != null) {
                var leftLow = locLow.X - lowControl.Width / 2;
                Canvas.SetLeft(lowControl, leftLow);
                var topLow = locLow.Y - lowControl.Height / 2;
                Canvas.SetTop(lowControl, topLow);
                
                var leftHi = locHi.X - hiControl.Width / 2;
                Canvas.SetLeft(hiControl, leftHi);
                var topHi = locHi.Y - hiControl.Height / 2;
                Canvas.SetTop(hiControl, topHi);

                MoveLine(locLow, locHi);
            }
        }
       
        private void MoveLine(global::Avalonia.Point startPoint, global::Avalonia.Point endPoint) {
            if (_line != null) {
                _line.StartPoint = startPoint;
                _line.EndPoint = endPoint;
            }
        }
        
        /// <summary>
        /// The centre comes from the control's Bounds. Nothing is written if the cursor ellipse or
        /// the manager is null. All writes the same HSL into both colours.
        /// </summary>
        private void SetColor(global::Avalonia.Point mousePosition, Ellipse cursorEllipse, MovingType movingType) {
            var centerPoint = new global::Avalonia.Point(Bounds.Width / 2, Bounds.Height / 2);
            if (cursorEllipse != null) {
                GetParameters(mousePosition, centerPoint, cursorEllipse, out var angle, out var saturation,
                    out var lightness);
                
                var cm = _colorManager;
                if (cm != null) {
                    if (movingType == MovingType.Low) {
                        cm.SetLowColorFromHsl(angle, saturation, lightness);
                    } else if (movingType == MovingType.Hi) {
                        cm.SetHiColorFromHsl(angle, saturation, lightness);
                    } else if (movingType == MovingType.All) {
                        cm.SetLowColorFromHsl(angle, saturation, lightness);
                        cm.SetHiColorFromHsl(angle, saturation, lightness);
                    } else {
                        throw new NotSupportedException(movingType.ToString());
                    }
                }
            }
        }

        private void GetParameters(global::Avalonia.Point mousePosition, global::Avalonia.Point centerPoint, Ellipse cursorEllipse, out double angle, out double saturation, out double lightness) {
            // margin is the usable radius: half the height less half the cursor's height. For
            // Height 200 and a cursor 20 high it is 90. A point 45 px right of centre then gives
            // angle 0, saturation 0.5, and lightness max(0.5, 0.5) = 0.5.
            var margin = (Bounds.Height - cursorEllipse.Height) / 2;
            var hiY = Math.Abs(mousePosition.X - centerPoint.X);
            var hiX = Math.Abs(mousePosition.Y - centerPoint.Y);
            // Atan2 over absolute offsets gives 0..90 degrees, and 0 at the centre itself; the
            // quadrant fixes below map it to 0..360, with screen Y pointing down.
            angle = Math.Atan2(hiX, hiY) / Math.PI * 180;
            var value = Math.Pow(Math.Pow(hiY, 2) + Math.Pow(hiX, 2), 0.5);
            // Saturation is not clamped, so points beyond the radius give values above 1 and they
            // are passed on as they are.
            saturation = value / margin;
            var lightnessRaw = (margin - value) / margin;
            lightness = Math.Max(MinLightness, lightnessRaw);
            
            // Example: an offset of (-30, +30), left of and below centre, gives 45 from Atan2. The
            // first fix makes it 180 - 45 = 135, and the second makes it 360 - 135 = 225, matching
            // a wheel with 0 at the right and angles growing counterclockwise.
            if (mousePosition.X < centerPoint.X) {
                angle = 180 - angle;
            }

            if (mousePosition.Y > centerPoint.Y) {
                angle = 360 - angle;
            }
        }

        /// <summary>
        /// The inverse of GetParameters for placement only. Hue sets the angle, and saturation
        /// scales the radius, so lightness plays no part. Y is subtracted because screen Y grows
        /// downward. The low cursor's height sets the radius for both cursors.
        /// </summary>
        private global::Avalonia.Point GetColorLocation(in Color color) {
            var angle = color.GetHue() * Math.PI / 180;
            var margin = (Height - (_lowEllipse?.Height ?? 0)) / 2 * color.GetSaturation();
            var center = new global::Avalonia.Point(Width / 2, Height / 2);
            var x = center.X + Math.Cos(angle) * margin;
            var y = center.Y - Math.Sin(angle) * margin;
            return new global::Avalonia.Point(x, y);
        }
        
        private static bool BelongsTo(Control control, global::Avalonia.Point point) {
            var rv = false;

            if (control != null) {
                // The comparisons are strict, so a point exactly on a cursor's edge does not count
                // as on it.
                rv = point.X > control.Bounds.Left && point.X < control.Bounds.Right &&
                     point.Y > control.Bounds.Top && point.Y < control.Bounds.Bottom;
            }
            
            return rv;
        }
        
        #region user input handling

        /// <summary>
        /// A new drag starts only when none is running. The mode chosen here is kept in _movingType
        /// for the following moves.
        /// </summary>
        private void ColorWheel_PointerPressed(object sender, PointerPressedEventArgs e) {
            if (!_isDragging) {
                _isDragging = true;
                var p = e.GetPosition(this);
                
                var cursorEllipse = _lowEllipse;
                // Overlapping cursors, or a press away from both, give All. So clicking empty
                // wheel space moves both cursors to that point. Only a press on exactly one cursor
                // moves that cursor alone.
                var movingType = BelongsTo(_lowEllipse, p) && BelongsTo(_hiEllipse, p) ? MovingType.All 
                    : BelongsTo(_lowEllipse, p) ? MovingType.Low 
                    : BelongsTo(_hiEllipse, p) ? MovingType.Hi 
                    : MovingType.All;
                
                _movingType = movingType;

                if (movingType == MovingType.Hi) {
                    cursorEllipse = _hiEllipse;
                }

                SetColor(p, cursorEllipse, movingType);

                if (movingType != MovingType.None) {
                    e.Handled = true;
                    // Capturing the pointer keeps move and release events coming to the wheel even
                    // when the pointer leaves it, so a drag cannot get stuck.
                    e.Pointer.Capture(this);
 
                    SetCursors();
                }
            }
        }

        /// <summary>
        /// Cursors are placed from the manager's colours before clients are notified, so clients
        /// are notified after the cursor has been placed. Without a manager, nothing happens.
        /// </summary>
        private void SetCursors() {
            var cm = _colorManager;
            if (cm != null) {
                SetCursors(cm.LowCurrentColor, _lowEllipse, cm.HiCurrentColor, _hiEllipse);
                cm.NotifyClients();
            }
        }

        /// <summary>
        /// In All mode, moving writes the point into both colours, using the low ellipse for the
        /// radius. Clients are notified on every move, not just at release.
        /// </summary>
        private void ColorWheel_PointerMoved(object sender, PointerEventArgs e) {
            if (_isDragging) {
                var p = e.GetPosition(this);
                var movingType = _movingType;

                if (movingType == MovingType.Low) {
                    SetColor(p, _lowEllipse, movingType);
                } else if (movingType == MovingType.Hi) {
                    SetColor(p, _hiEllipse, movingType);
                } else if (movingType == MovingType.All) {
                    SetColor(p, _lowEllipse, movingType);
                }

                SetCursors();
            }
        }

        /// <summary>
        /// Ends the drag and releases capture without a final notification, because the last press
        /// or move has already notified clients.
        /// </summary>
        private void ColorWheel_PointerReleased(object sender, PointerEventArgs e) {
            if (_isDragging) {
                _isDragging = false;
                _movingType = MovingType.None;
                e.Pointer.Capture(null);
            }
        }
        #endregion user input handling
    }
}
