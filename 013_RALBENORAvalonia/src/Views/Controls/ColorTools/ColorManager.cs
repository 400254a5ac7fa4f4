/*
 * Keeps the current low and high colours of a colour picker and pushes them to registered clients.
 * Each colour is stored next to a copy of its channels scaled to 0..1, and every setter replaces
 * both together. A colour can be set directly through the properties or from hue, saturation and
 * lightness through the two HSL setters. None of the setters notify anyone. Callers set one or
 * both colours and then call NotifyClients, which hands both colours and both scaled tuples to
 * every client.
 */
using System.Collections.Generic;
using System.Drawing;

namespace RALBENOR.Avalonia.Views.Controls.ColorTools {
    public class ColorManager : IColorManager {
        /// <summary>
        /// Clients are kept in the order they were added. The same client added twice gets each
        /// notification twice.
        /// </summary>
        private readonly List<IColorClient> _colorClients = [];
        private Color _currentLowColor;
        private Color _currentHiColor;
        /// <summary>
        /// Channels are divided by 255, so a channel of 255 becomes 1.0 and a channel of 51 becomes
        /// 0.2.
        /// </summary>
        private (double r, double g, double b) _lowRgbNormalized;
        private (double r, double g, double b) _hiRgbNormalized;

        public Color LowCurrentColor {
            get => _currentLowColor;
            // Setting a colour directly also sets its normalized values, so clients never get a
            // colour paired with the normalized values of an earlier one.
            set {
                _currentLowColor = value;
                _lowRgbNormalized = (value.R / 255d, value.G / 255d, value.B / 255d);
            }
        }
        
        public Color HiCurrentColor {
            get => _currentHiColor;
            set {
                _currentHiColor = value;
                _hiRgbNormalized = (value.R / 255d, value.G / 255d, value.B / 255d);
            }
        }
        
        /// <summary>
        /// Null entries are skipped. Duplicates are not checked, and nothing removes a client once
        /// added.
        /// </summary>
        public void AddClient(params IColorClient[] clients) {
            foreach (var c in clients) {
                if (c == null) {
                    continue;
                }
                _colorClients.Add(c);
            }
        }
        
        /// <summary>
        /// Replaces the low colour and its normalized values from HSL without notifying clients.
        /// NotifyClients must follow for clients to see the change.
        /// </summary>
        public void SetLowColorFromHsl(double hue, double saturation, double lightness) {
            var (rgbColor, normalized) = GetRgbColor(hue, saturation, lightness);
            
            _currentLowColor = rgbColor;
            _lowRgbNormalized = normalized;
        }

        public void SetHiColorFromHsl(double hue, double saturation, double lightness) {
            var (rgbColor, normalized) = GetRgbColor(hue, saturation, lightness);
            
            _currentHiColor = rgbColor;
            _hiRgbNormalized = normalized;
        }

        private (Color rgbColor, (double r, double g, double b) normalized) GetRgbColor(double hue, double saturation, double lightness) {
            // The alpha comes from the low colour for both setters, so a high colour set from HSL
            // takes the low colour's alpha, not its own.
            var lowA = ((IColorManager)this).LowCurrentColor.A;
            var hsl = new HslColor(lowA, hue, saturation, lightness);
            var rgb = hsl.ToRgbColor();
            return (rgb, hsl.ToRgbNormalized());
        }

        public void NotifyClients() {
            // Both colours are read once before the loop, so every client gets the same pair.
            var ow = ((IColorManager)this).LowCurrentColor;
            var oh = ((IColorManager)this).HiCurrentColor;
            
            foreach (var c in _colorClients) {
                c.ColorsUpdated(ow, oh, _lowRgbNormalized, _hiRgbNormalized);
            }
        }
    }
}
