/*
 * Models one mapped LED as a point: it sends a color to three fader value handlers, keeps a
 * display color and brush for drawing, and holds its position, visibility and view state with
 * change notifications. The constructor gathers the faders of all three handlers into one fixed
 * list, and that list's ids identify the point. SetMemento restores a saved state only when its id
 * list matches, and CreateMemento captures the position, the ids and the mapped flag. SetRgb
 * stores the color but leaves the brush alone, so FillBrush must run afterwards to copy that color
 * into Fill.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Media;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Models.LedMapping
{
    public sealed class LedPoint : NotifyPropertyChangedBase, ILedPoint
    {
        private readonly IRalbenorLogger logger;
        private readonly ILedMappingAssistant ledMappingAssistant;
        private readonly IEnumerable<IFaderViewModel> faders;
        /// <summary>
        /// Uses value semantics, so Equals compares the ids in order rather than by reference;
        /// SetMemento relies on this to match saved states.
        /// </summary>
        private readonly Data.ImmutableListWithValueSemantics<Guid> faderIds;
        private readonly ColorModel colorModel;
        private readonly Avalonia.Utils.Faders.IFaderUserValueHandler redHandler;
        private readonly Avalonia.Utils.Faders.IFaderUserValueHandler greenHandler;
        private readonly Avalonia.Utils.Faders.IFaderUserValueHandler blueHandler;
        private readonly uint startAddress;

        /// <summary>
        /// Written by SetRgb and read only by FillBrush; starts transparent until the first SetRgb.
        /// </summary>
        private global::Avalonia.Media.Color color = Colors.Transparent;
        private SolidColorBrush fill;
        private bool isVisible;
        private double horizontalRelativeCenter;
        private double verticalRelativeCenter;
        private bool isSelected;
        private bool isPointerOver;
        /// <summary>
        /// Starting thickness before any caller sets BorderThickness.
        /// </summary>
        private double borderThickness = 4.0D;
        private IBrush borderBrush;
        private AvaloniaList<double> strokeDashArray;
        /// <summary>
        /// Its setter raises no change notification, unlike the other view flags.
        /// </summary>
        private bool isCloseToAnotherPoint;
        private bool isLocked;

        public LedPoint(
            Avalonia.Utils.Faders.IFaderUserValueHandler red,
            Avalonia.Utils.Faders.IFaderUserValueHandler green,
            Avalonia.Utils.Faders.IFaderUserValueHandler blue,
            ITimingProvider timingProvider,
            IRalbenorLogger logger,
            uint startAddress,
            ColorModel colorModel = default,
            ILedMappingAssistant ledMappingAssistant = null)
        {
            Guard.IsNotNull(red);
            Guard.IsNotNull(green);
            Guard.IsNotNull(blue);
            Guard.IsNotNull(timingProvider);
            Guard.IsNotNull(logger);
            this.logger = logger;
            this.redHandler = red;
            this.greenHandler = green;
            this.blueHandler = blue;
            this.startAddress = startAddress;
            this.colorModel = colorModel;
            // Without an injected assistant, a default LedMappingAssistant is built and used by
            // both center setters to normalize positions.
            this.ledMappingAssistant = ledMappingAssistant ?? new LedMappingAssistant(null, null);
            // Faders are appended red, then green, then blue, so faderIds keeps that order; a
            // saved state with the same ids in another order will not match in SetMemento.
            var faderList = new List<IFaderViewModel>();
            faderList.AddRange(red.Faders);
            faderList.AddRange(green.Faders);
            faderList.AddRange(blue.Faders);
            this.faders = faderList.ToImmutableArray();
            this.faderIds = faderList.Select(x => x.Id).ToImmutableList().WithValueSemantics();
        }

        public IEnumerable<IFaderViewModel> Faders =>
            this.faders;

        public ImmutableListWithValueSemantics<Guid> FaderIds =>
            this.faderIds;

        public ColorModel ColorModel =>
            this.colorModel;

        public uint StartAddress =>
            this.startAddress;

        public void SetRgb(System.Drawing.Color colorValue)
        {
            try
            {
                // Keeps the input alpha; the stored display color is always the input color, even
                // when the handlers get inverted CMY values.
                var avaloniaColor = new global::Avalonia.Media.Color(colorValue.A, colorValue.R, colorValue.G, colorValue.B);
                byte redValue;
                byte greenValue;
                byte blueValue;
                // CMY inverts each channel before sending it, e.g. R=200 becomes 55 for the red
                // handler; any other model passes the bytes through unchanged.
                if (this.ColorModel == ColorModel.Cmy)
                {
                    redValue = (byte)(255 - colorValue.R);
                    greenValue = (byte)(255 - colorValue.G);
                    blueValue = (byte)(255 - colorValue.B);
                }
                else
                {
                    redValue = colorValue.R;
                    greenValue = colorValue.G;
                    blueValue = colorValue.B;
                }
                // Handlers are set in order, so an exception from the green handler leaves red
                // already set, blue untouched and the stored color unchanged.
                this.redHandler.SetValue(redValue);
                this.greenHandler.SetValue(greenValue);
                this.blueHandler.SetValue(blueValue);

                // Only the backing field changes here, with no notification; views see the new
                // color only after FillBrush runs.
                if (!this.color.Equals(avaloniaColor))
                {
                    this.color = avaloniaColor;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the caller gets no failure signal.
                this.logger.LogException(ex);
            }
        }

        public void FillBrush()
        {
            try {
            // Reusing the existing brush lets bound views pick up the new color without Fill being
            // replaced; a new brush is created only on the first call.
            if (this.Fill != null)
            {
                this.Fill.Color = this.color;
            }
            else
            {
                this.Fill = new SolidColorBrush(this.color, 4.0D);
            }
            } catch (Exception ex)  { this.logger.LogException(ex); }
        }

        public void SetMemento(LedPointState state)
        {
            Guard.IsNotNull(state);
            // A state saved for a different set of faders is ignored silently, leaving the current
            // position and visibility as they are.
            if (!this.FaderIds.Equals(state.FaderIds))
            {
                return;
            }
            // Assigned through the property setters, so positions are normalized and restoring
            // IsVisible also updates every fader's mapped flag.
            this.HorizontalRelativeCenter = state.HorizontalRelativeCenter;
            this.VerticalRelativeCenter = state.VerticalRelativeCenter;
            this.IsVisible = state.IsMapped;
        }

        /// <summary>
        /// IsMapped is taken from IsVisible, the same flag that SetMemento restores into IsVisible.
        /// </summary>
        public LedPointState CreateMemento() =>
            new LedPointState
            {
                HorizontalRelativeCenter = this.HorizontalRelativeCenter,
                VerticalRelativeCenter = this.VerticalRelativeCenter,
                FaderIds = FaderIds.ToImmutableList().WithValueSemantics(), // do not reference the original collection!
                IsMapped = this.IsVisible
            };

        public SolidColorBrush Fill
        {
            get => this.fill;
            private set
            {
                // Compares by reference, so assigning the same brush raises nothing.
                if (this.fill != value)
                {
                    this.fill = value;
                    this.RaisePropertyChanged(nameof(Fill));
                }
            }
        }

        public bool IsVisible
        {
            get => this.isVisible;
            set
            {
                if (this.isVisible != value)
                {
                    this.isVisible = value;
                    this.RaisePropertyChanged(nameof(IsVisible));
                    // Runs only when the value changes, after the notification, so each fader's
                    // mapped flag follows this point's visibility.
                    foreach (var fader in this.Faders)
                    {
                        fader.IsLedMapped = value;
                    }
                }
            }
        }

        public double HorizontalRelativeCenter
        {
            get => this.horizontalRelativeCenter;
            set
            {
                // The value is normalized before it is compared, so setting a raw value that
                // normalizes to the current position raises no notification.
                double normalized = this.ledMappingAssistant.NormalizePosition(value);
                // double.Epsilon is the smallest positive double, so in practice any difference at
                // all counts as a change.
                if (Math.Abs(this.horizontalRelativeCenter - normalized) > double.Epsilon)
                {
                    this.horizontalRelativeCenter = normalized;
                    this.RaisePropertyChanged(nameof(HorizontalRelativeCenter));
                }
            }
        }

        public double VerticalRelativeCenter
        {
            get => this.verticalRelativeCenter;
            set
            {
                // Normalized the same way as the horizontal center.
                double normalized = this.ledMappingAssistant.NormalizePosition(value);
                if (Math.Abs(this.verticalRelativeCenter - normalized) > double.Epsilon)
                {
                    this.verticalRelativeCenter = normalized;
                    this.RaisePropertyChanged(nameof(VerticalRelativeCenter));
                }
            }
        }

        public bool IsSelected
        {
            get => this.isSelected;
            set
            {
                if (this.isSelected != value)
                {
                    this.isSelected = value;
                    this.RaisePropertyChanged(nameof(IsSelected));
                }
            }
        }

        public bool IsPointerOver
        {
            get => this.isPointerOver;
            set
            {
                if (this.isPointerOver != value)
                {
                    this.isPointerOver = value;
                    this.RaisePropertyChanged(nameof(IsPointerOver));
                }
            }
        }

        public bool IsCloseToAnotherPoint
        {
            get => this.isCloseToAnotherPoint;
            // A plain field write: bindings are not told when this changes.
            set => this.isCloseToAnotherPoint = value;
        }

        public bool IsLocked
        {
            get => this.isLocked;
            set
            {
                if (this.isLocked != value)
                {
                    this.isLocked = value;
                    this.RaisePropertyChanged(nameof(IsLocked));
                }
            }
        }

        public IBrush BorderBrush
        {
            get => this.borderBrush;
            set
            {
                if (this.borderBrush != value)
                {
                    this.borderBrush = value;
                    this.RaisePropertyChanged(nameof(BorderBrush));
                }
            }
        }

        public double BorderThickness
        {
            get => this.borderThickness;
            set
            {
                // As with the centers, almost any difference in thickness is treated as a change.
                if (Math.Abs(this.borderThickness - value) > double.Epsilon)
                {
                    this.borderThickness = value;
                    this.RaisePropertyChanged(nameof(BorderThickness));
                }
            }
        }

        public AvaloniaList<double> StrokeDashArray
        {
            get => this.strokeDashArray;
            set
            {
                // Compares list references, so adding to or removing from the current list in
                // place raises no notification.
                if (this.strokeDashArray != value)
                {
                    this.strokeDashArray = value;
                    this.RaisePropertyChanged(nameof(StrokeDashArray));
                }
            }
        }
    }
}
