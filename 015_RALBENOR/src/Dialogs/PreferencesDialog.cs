/*
 * A settings window that the preferences view model drives, with borderless dragging, edge
 * resizing and a saved size. The view-model constructor chains to the parameterless one, which
 * loads the markup, fits code-built row templates, wires move and resize handlers and restores the
 * saved size. Once open, it shows device detail pages as separate windows while the view model
 * names one. Enter, Escape and the close button all go through HandleOkPressed, which saves the
 * size, lets the view model finish, raises OkPressed and closes. Resizing keeps its press-time
 * state in shared fields that the pointer handlers read.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using RALBENOR.ViewModels.Dialogs.Preferences;
using Avalonia.Controls.Chrome;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using RALBENOR.Merge;

using System.Runtime.InteropServices;
using Avalonia;
using RALBENOR.Data;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System.Reactive.Linq;
using ReactiveUI;

namespace RALBENOR.Dialogs
{
    public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround
    {
        public event OkPressedHandler OkPressed;

        public event CancelPressedHandler CancelPressed;

        /// <summary>
        /// These satisfy the size-workaround interface by returning the fixed 600 by 800 constants.
        /// </summary>
        public double HardcodedHeight => HardcodedHeightConst;
        public double HardcodedWidth => HardcodedWidthConst;
        public const double HardcodedHeightConst = 600;
        public const double HardcodedWidthConst = 800;
        public const double HardcodedHeight2Const = 600;
        public const double HardcodedWidth2Const = 800;

        private readonly IPreferencesModelView _preferencesModelView;

        /// <summary>
        /// Counts consecutive D key presses; any other key, or focus in a TextBox, resets it to
        /// zero.
        /// </summary>
        private uint _keyboardCounter;

        public PreferencesDialog()
        {
            InitializeComponent();
            // The device rows and trigger rows are the code-built ones (DeviceRowTemplate, ListItemTemplates).
            IDataTemplate deviceRow = new FuncDataTemplate<OutputDeviceRow>((_, _) => (Control)DeviceRowTemplate.Build(null!));
            this.FindControl<ItemsControl>("OutputRowsList")!.ItemTemplate = deviceRow;
            this.FindControl<ItemsControl>("BuiltInRowsList")!.ItemTemplate = deviceRow;
            // The selected index becomes -1 when nothing is selected or the selection is not an
            // AudioTrigger.
            var triggers = this.FindControl<ListBox>("TriggersList")!;
            triggers.ItemTemplate = new FuncDataTemplate<RALBENOR.Audio.AudioTrigger>((_, _) => (Control)ListItemTemplates.BuildTriggerRow(null!));
            // The selected row is the view model's selected trigger (by the trigger's Index).
            triggers.SelectionChanged += (_, _) => { if (DataContext is PreferencesModelView preferences) preferences.SelectedTriggerIndex = (triggers.SelectedItem as RALBENOR.Audio.AudioTrigger)?.Index ?? -1; };
            // Position is corrected before the saved size is applied.
            this.FixWindowPositionWorkaround();
            RestoreWindowSize();
        }

        public PreferencesDialog(IPreferencesModelView viewModel, int tabSelectedIndex) : this()
        {
            // The keyboard handler and HandleOkPressed use this field, so they need this
            // constructor rather than the parameterless one.
            _preferencesModelView = viewModel;
            _preferencesModelView.TabSelectedIndex = tabSelectedIndex;
            DataContext = _preferencesModelView;

            // Each device page is a window: the dialog manager shows the one the detail's view
            // model names over this dialog, and closing it goes back (a node's page to its
            // gateway's, then to the list).
            IDisposable devicePages = null;
            // Sub is preferred over home, so a node page replaces its gateway's page, and OfType
            // drops nulls so clearing both shows nothing.
            Opened += (_, _) => devicePages = viewModel
                .WhenAnyValue(o => o.DeviceDetailViewModel, o => o.SubDeviceDetailViewModel, (home, sub) => sub ?? home)
                .OfType<RALBENOR.ViewModels.RalbenorBaseViewModel>()
                .Subscribe(async page =>
                {
                    await App.ServiceProvider.GetRequiredService<IDialogManager>().ShowDeviceDialogAsync(page);
                    // Navigating back happens only if the page just closed is still the current
                    // one; if the view model has already moved to another page, that page's own
                    // subscription handles it instead.
                    if (ReferenceEquals(page, viewModel.SubDeviceDetailViewModel ?? viewModel.DeviceDetailViewModel))
                        viewModel.NavigateBackFromDeviceDetailCommand.Execute().Subscribe();
                });
            // The subscription exists only from Opened to Closed, so no device window is opened
            // for a dialog that is gone.
            Closed += (_, _) => devicePages?.Dispose();
            System.Diagnostics.Debug.WriteLine($"PreferencesDialog: Setting TabSelectedIndex to {tabSelectedIndex}");

            // The spectrum analyzer and beat pulse meters (SpectrumAnalyzerControl, BeatPulseControl)
            // are nowhere in the tree and the current markup hosts neither, so no audio source is set.
        }

        /// <summary>
        /// Loads the markup first, because every FindControl below depends on the named controls it
        /// creates.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            this.FindControl<RALBENOR.Avalonia.Views.Controls.RalbenorButton>("CloseButton").Click += OnCloseModal;

            MakeAreaDraggable("TopBar");
            MakeAreaDraggable("SidebarHeader");
            SetupCustomResize();
        }

        /// <summary>
        /// Positions are taken relative to the window, not the border, so GetResizeEdge compares
        /// them with the window's Bounds.
        /// </summary>
        private void SetupCustomResize()
        {
            var resizeBorder = this.FindControl<Border>("ResizeBorder");
            // Without a ResizeBorder in the markup, no custom resizing is wired.
            if (resizeBorder == null) return;

            // While resizing, moves go to PerformResize and the cursor stays as chosen at the
            // press; otherwise the cursor follows the hovered edge.
            resizeBorder.PointerMoved += (s, e) =>
            {
                if (_isResizing)
                {
                    PerformResize(e);
                    return;
                }

                var position = e.GetPosition(this);
                var edge = GetResizeEdge(position);

                Cursor = edge.HasValue ? GetCursorForEdge(edge.Value) : Cursor.Default;
            };

            // A press outside every edge band does nothing, leaving the event to other handlers.
            resizeBorder.PointerPressed += (s, e) =>
            {
                var position = e.GetPosition(this);
                var edge = GetResizeEdge(position);

                if (edge.HasValue)
                {
                    StartResize(edge.Value, e);
                }
            };

            resizeBorder.PointerReleased += (s, e) =>
            {
                _isResizing = false;
            };
            // The cursor is kept while dragging because the pointer may leave the border during a
            // resize.
            resizeBorder.PointerExited += (s, e) =>
            {
                if (!_isResizing) Cursor = Cursor.Default;
            };
        }

        private void StartResize(WindowEdge edge, PointerEventArgs e)
        {
            _isResizing = true;
            _resizeEdge = edge;
            // The start point is in screen coordinates, and PerformResize measures deltas against it
            // while Position and Width are being changed, so each move applies the total offset
            // from the press rather than adding up steps.
            var startScreen = this.PointToScreen(e.GetPosition(this));
            _resizeStartPoint = new Point(startScreen.X, startScreen.Y);
            _startPosition = Position;
            _startWidth = Width;
            _startHeight = Height;
            e.Handled = true;
        }

        /// <summary>
        /// Example for West with start X 100 and width 800: a move of -50 gives width 850 and X 50.
        /// </summary>
        private void PerformResize(PointerEventArgs e)
        {
            var current = this.PointToScreen(e.GetPosition(this));
            var deltaX = current.X - _resizeStartPoint.X;
            var deltaY = current.Y - _resizeStartPoint.Y;

            var newWidth = _startWidth;
            var newHeight = _startHeight;
            double newX = _startPosition.X;
            double newY = _startPosition.Y;

            // Horizontal resize
            if (_resizeEdge is WindowEdge.East or WindowEdge.SouthEast or WindowEdge.NorthEast)
            {
                newWidth = _startWidth + deltaX;
            }
            else if (_resizeEdge is WindowEdge.West or WindowEdge.SouthWest or WindowEdge.NorthWest)
            {
                newWidth = _startWidth - deltaX;
                newX = _startPosition.X + deltaX;
            }

            // Vertical resize
            if (_resizeEdge is WindowEdge.South or WindowEdge.SouthEast or WindowEdge.SouthWest)
            {
                newHeight = _startHeight + deltaY;
            }
            else if (_resizeEdge is WindowEdge.North or WindowEdge.NorthEast or WindowEdge.NorthWest)
            {
                newHeight = _startHeight - deltaY;
                newY = _startPosition.Y + deltaY;
            }

            // Apply bounds
            newWidth = Math.Clamp(newWidth, MinWidth, MaxWidth);
            newHeight = Math.Clamp(newHeight, MinHeight, MaxHeight);

            // Adjust position for west/north resizes
            if (_resizeEdge is WindowEdge.West or WindowEdge.SouthWest or WindowEdge.NorthWest)
            {
                // X is recomputed after clamping so the right edge stays put: with a clamped width
                // of 820, X becomes 100 + (800 - 820) = 80.
                newX = _startPosition.X + (_startWidth - newWidth);
            }
            if (_resizeEdge is WindowEdge.North or WindowEdge.NorthEast or WindowEdge.NorthWest)
            {
                newY = _startPosition.Y + (_startHeight - newHeight);
            }

            Width = newWidth;
            Height = newHeight;
            // Position is in whole pixels, so fractional coordinates are truncated.
            Position = new PixelPoint((int)newX, (int)newY);

            e.Handled = true;
        }

        /// <summary>
        /// Each band is 12 units wide, centred 20 units inside an edge: with width 800, the right
        /// band covers 774 to 786 and the left 14 to 26.
        /// </summary>
        private WindowEdge? GetResizeEdge(Point position)
        {
            var width = Bounds.Width;
            var height = Bounds.Height;
            var resizeMargin = 20d;
            var hitTolerance = 6d;

            var left = position.X >= resizeMargin - hitTolerance && position.X <= resizeMargin + hitTolerance;
            var right = position.X >= width - resizeMargin - hitTolerance && position.X <= width - resizeMargin + hitTolerance;
            var top = position.Y >= resizeMargin - hitTolerance && position.Y <= resizeMargin + hitTolerance;
            var bottom = position.Y >= height - resizeMargin - hitTolerance && position.Y <= height - resizeMargin + hitTolerance;

            // Corners
            if (top && left) return WindowEdge.NorthWest;
            if (top && right) return WindowEdge.NorthEast;
            if (bottom && left) return WindowEdge.SouthWest;
            if (bottom && right) return WindowEdge.SouthEast;

            // Edges
            if (top) return WindowEdge.North;
            if (bottom) return WindowEdge.South;
            if (left) return WindowEdge.West;
            if (right) return WindowEdge.East;

            return null;
        }

        private static Cursor GetCursorForEdge(WindowEdge edge)
        {
            return edge switch
            {
                WindowEdge.North => new Cursor(StandardCursorType.TopSide),
                WindowEdge.South => new Cursor(StandardCursorType.BottomSide),
                WindowEdge.West => new Cursor(StandardCursorType.LeftSide),
                WindowEdge.East => new Cursor(StandardCursorType.RightSide),
                WindowEdge.NorthWest => new Cursor(StandardCursorType.TopLeftCorner),
                WindowEdge.NorthEast => new Cursor(StandardCursorType.TopRightCorner),
                WindowEdge.SouthWest => new Cursor(StandardCursorType.BottomLeftCorner),
                WindowEdge.SouthEast => new Cursor(StandardCursorType.BottomRightCorner),
                _ => Cursor.Default
            };
        }

        /// <summary>
        /// A name missing from the markup is skipped silently.
        /// </summary>
        private void MakeAreaDraggable(string areaName)
        {
            var area = this.FindControl<Control>(areaName);
            if (area == null) return;
            
            area.PointerPressed += OnTitleBarPressed;
        }

        /// <summary>
        /// Any key outside a text box ends by passing the current counter to ActivateDebugOptions,
        /// so the view model sees each run of D presses as it grows and the reset to zero after any
        /// other key.
        /// </summary>
        public void keyDownEventHandler(object sender, KeyEventArgs e)
        {
            // Skip counter if user is typing in a text input field
            if (this.FocusManager?.GetFocusedElement() is TextBox)
            {
                // The debug call is skipped here, so typing D into a field never counts.
                _keyboardCounter = 0;
                return;
            }
            
            if (e.Key == Key.Enter)
            {
                HandleOkPressed();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                HandleOkPressed();
                e.Handled = true;
            }
            else if (e.Key == Key.D)
            {
                _keyboardCounter++;
            }
            else
            {
                _keyboardCounter = 0;
            }
    
            _preferencesModelView.ActivateDebugOptions(_keyboardCounter);
        }

        private static readonly bool IsMac =
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>
        /// The close button shares the Enter path, so the size is saved and OkPressed raised.
        /// </summary>
        private void OnCloseModal(object? sender, RoutedEventArgs e) => HandleOkPressed();
        
        // Resize state
        private bool _isResizing;
        private WindowEdge _resizeEdge;
        private Point _resizeStartPoint;
        private PixelPoint _startPosition;
        private double _startWidth;
        private double _startHeight;
        private const double ResizeBorderWidth = 20d;
        private const double ResizeHitTolerance = 6d;

        private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a window move; other buttons pass through.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }

        private void RestoreWindowSize()
        {
            var preferencesService = App.ServiceProvider!.GetRequiredService<IAppSettings>();
            var prefs = preferencesService.Preferences;
            
            // A stored size is used only when both dimensions exceed the minimums, so an unset
            // value of zero keeps the markup's default size.
            if (prefs.SettingsDialogWidth > MinWidth && prefs.SettingsDialogHeight > MinHeight)
            {
                Width = Math.Clamp(prefs.SettingsDialogWidth, MinWidth, MaxWidth);
                Height = Math.Clamp(prefs.SettingsDialogHeight, MinHeight, MaxHeight);
            }
        }

        /// <summary>
        /// Called only from HandleOkPressed in this class, so a window closed any other way keeps
        /// the previously stored size.
        /// </summary>
        private void SaveWindowSize()
        {
            var preferencesService = App.ServiceProvider!.GetRequiredService<IAppSettings>();
            var prefs = preferencesService.Preferences;
            prefs.SettingsDialogWidth = Width;
            prefs.SettingsDialogHeight = Height;

            preferencesService.Save();
        }

        private void HandleOkPressed()
        {
            // The size is stored first, then the view model's close step runs before listeners get
            // Preferences, and Close comes last so handlers run while the window still exists.
            SaveWindowSize();
            _preferencesModelView.OnPreferencesClose();
            OkPressed?.Invoke(_preferencesModelView.Preferences);
            Close();
        }

        /// <summary>
        /// Both handlers receive the view model's Preferences object.
        /// </summary>
        public delegate void OkPressedHandler(Preferences preferences);
        public delegate void CancelPressedHandler(Preferences preferences);
    }
}
