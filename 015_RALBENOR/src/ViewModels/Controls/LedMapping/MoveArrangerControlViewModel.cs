/*
 * Moves or mirrors the selected LED pixels in place inside Services.LedPixelStore.Pixels, keeping
 * moved coordinates clamped to the 0..1 range. Arrange must be called first to set the selection,
 * because the commands read the stored index array. The six commands each pass through
 * MoveSelectedPixels or FlipSelected. Both skip indices outside the pixel array, then raise
 * PixelsRearranged so listeners see the new positions.
 */
using System;
using RALBENOR.DependencyInjection;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.ViewModels.Controls.LedMapping;

/// <summary>
/// Move arranger control — translates the selected pixels via nudge steps or flips
/// them across the selection's bounding-box center.
/// </summary>
public sealed class MoveArrangerControlViewModel : RalbenorBaseViewModel, IPointArrangerControlViewModel
{
    private System.Action? _pixelsRearranged;
    private readonly System.Windows.Input.ICommand _moveLeftCommand;
    private readonly System.Windows.Input.ICommand _moveRightCommand;
    private readonly System.Windows.Input.ICommand _moveUpCommand;
    private readonly System.Windows.Input.ICommand _moveDownCommand;
    private readonly System.Windows.Input.ICommand _flipXCommand;
    private readonly System.Windows.Input.ICommand _flipYCommand;
    /// <summary>
    /// Starts empty, so a command run before Arrange changes no pixel.
    /// </summary>
    private int[] _selectedPixelIndices = [];

    public MoveArrangerControlViewModel(ViewModelServices services) : base(services)
    {
        _moveLeftCommand = BuildReactiveCommand(this.MoveLeft, LedPositionsEditable);
        _moveRightCommand = BuildReactiveCommand(this.MoveRight, LedPositionsEditable);
        _moveUpCommand = BuildReactiveCommand(this.MoveUp, LedPositionsEditable);
        _moveDownCommand = BuildReactiveCommand(this.MoveDown, LedPositionsEditable);
        _flipXCommand = BuildReactiveCommand(this.FlipX, LedPositionsEditable);
        _flipYCommand = BuildReactiveCommand(this.FlipY, LedPositionsEditable);
    }

    public event System.Action? PixelsRearranged
    {
        // Swaps the delegate with a compare-exchange loop and retries if another thread replaced
        // the field between the read and the write, so no concurrent subscribe or unsubscribe is
        // lost.
        add { System.Action? current, desired; do { current = _pixelsRearranged; desired = (System.Action)System.Delegate.Combine(current, value); } while (System.Threading.Interlocked.CompareExchange(ref _pixelsRearranged, desired, current) != current); }
        remove { System.Action? current, desired; do { current = _pixelsRearranged; desired = (System.Action)System.Delegate.Remove(current, value); } while (System.Threading.Interlocked.CompareExchange(ref _pixelsRearranged, desired, current) != current); }
    }

    public System.Windows.Input.ICommand MoveLeftCommand => _moveLeftCommand;
    public System.Windows.Input.ICommand MoveRightCommand => _moveRightCommand;
    public System.Windows.Input.ICommand MoveUpCommand => _moveUpCommand;
    public System.Windows.Input.ICommand MoveDownCommand => _moveDownCommand;
    public System.Windows.Input.ICommand FlipXCommand => _flipXCommand;
    public System.Windows.Input.ICommand FlipYCommand => _flipYCommand;

    /// <summary>
    /// One hundredth of the normalized range per press. A pixel at X 0.995 nudged right ends at 1.0
    /// because of the clamp.
    /// </summary>
    private static double NudgeStep => 0.01;

    /// <summary>Store the indices the flips and nudges act on.</summary>
    public void Arrange(double canvasWidth, double canvasHeight, int[] selectedPixelIndices)
    {
        // Only the indices are kept; the canvas sizes are not used here. The array reference is
        // stored as given.
        _selectedPixelIndices = selectedPixelIndices;
    }

    private void MoveSelectedPixels(double dx, double dy)
    {
        var pixels = Services.LedPixelStore.Pixels;
        foreach (int idx in _selectedPixelIndices)
        {
            if (idx >= 0 && idx < pixels.Length)
            {
                pixels[idx].X = (float)System.Math.Clamp(pixels[idx].X + dx, 0.0, 1.0);
                pixels[idx].Y = (float)System.Math.Clamp(pixels[idx].Y + dy, 0.0, 1.0);
            }
        }
        // Raised even when the selection is empty or holds no valid index.
        _pixelsRearranged?.Invoke();
    }

    private void FlipSelected(bool flipX)
    {
        var pixels = Services.LedPixelStore.Pixels;

        // An empty selection returns before the event, unlike a nudge.
        if (_selectedPixelIndices.Length == 0)
        {
            return;
        }

        float minVal = float.MaxValue;
        float maxVal = float.MinValue;

        foreach (int idx in _selectedPixelIndices)
        {
            if (idx >= 0 && idx < pixels.Length)
            {
                float v = flipX ? pixels[idx].X : pixels[idx].Y;
                if (v < minVal)
                {
                    minVal = v;
                }

                if (v > maxVal)
                {
                    maxVal = v;
                }
            }
        }

        // The mirror axis is the midpoint of the selection's bounding box. For example, X values
        // 0.2, 0.3 and 0.6 give a center of 0.4, so they become 0.6, 0.5 and 0.2. If no index is
        // valid, nothing is mirrored but the event still fires.
        float center = (minVal + maxVal) / 2f;

        foreach (int idx in _selectedPixelIndices)
        {
            if (idx >= 0 && idx < pixels.Length)
            {
                if (flipX)
                {
                    pixels[idx].X = System.Math.Clamp(2f * center - pixels[idx].X, 0f, 1f);
                }
                else
                {
                    pixels[idx].Y = System.Math.Clamp(2f * center - pixels[idx].Y, 0f, 1f);
                }
            }
        }
        _pixelsRearranged?.Invoke();
    }

    private void MoveLeft() { MoveSelectedPixels(-NudgeStep, 0); }
    private void MoveRight() { MoveSelectedPixels(NudgeStep, 0); }
    /// <summary>
    /// Up subtracts from Y and down adds to it, so Y grows downward here.
    /// </summary>
    private void MoveUp() { MoveSelectedPixels(0, -NudgeStep); }
    private void MoveDown() { MoveSelectedPixels(0, NudgeStep); }
    private void FlipX() { FlipSelected(true); }
    private void FlipY() { FlipSelected(false); }
}
