/*
 * Keeps one shared record of whether shift and control are held; callers write it through the two
 * setters and read it back through the matching properties, with both flags starting false.
 */
using System;
namespace RALBENOR.Utils;

public sealed class AvaloniaKeyboardProvider : IKeyboardAssistant, IKeyboardProvider
{
    /// <summary>
    /// The default Lazy mode builds the single instance once, even when several threads reach
    /// Instance first.
    /// </summary>
    private static readonly Lazy<AvaloniaKeyboardProvider> _instance = new(() => new AvaloniaKeyboardProvider());
    
    public static AvaloniaKeyboardProvider Instance => _instance.Value;

    private bool _shiftKeyPressed;
    private bool _controlKeyPressed;

    private AvaloniaKeyboardProvider()
    {
        _shiftKeyPressed = false;
        _controlKeyPressed = false;
    }
    
    public bool ShiftKeyPressed => _shiftKeyPressed;

    public void SetShiftPressed(bool pressed)
    {
        _shiftKeyPressed = pressed;
    }

    public bool ControlKeyPressed => _controlKeyPressed;

    public void SetControlPressed(bool pressed)
    {
        _controlKeyPressed = pressed;
    }
}
