/*
 * Holds one process-wide record of whether Shift, the command key and Alt are held, and raises
 * StateChanged whenever a setter runs or a reset clears a held key. Callers push state in through
 * the setters, and readers poll the properties or listen to the event.
 */
namespace RALBENOR.Avalonia.Utils;

using RALBENOR.Utils;

using System;

public sealed class AvaloniaKeyboardProvider : IKeyboardAssistant, IKeyboardProvider
{
    private static readonly Lazy<AvaloniaKeyboardProvider> _instance =
        new(() => new AvaloniaKeyboardProvider());

    private bool _shiftKeyPressed;
    private bool _commandKeyPressed;
    private bool _altKeyPressed;

    private AvaloniaKeyboardProvider()
    {
        _shiftKeyPressed = false;
        _commandKeyPressed = false;
    }

    public static AvaloniaKeyboardProvider Instance => _instance.Value;

    public bool ShiftKeyPressed => _shiftKeyPressed;

    public void SetShiftKeyPressed(bool pressed)
    {
        this._shiftKeyPressed = pressed;
        // Raised even when the value did not change, so listeners may see repeated notifications.
        this.RaiseStateChanged();
    }

    public event EventHandler? StateChanged;

    private void RaiseStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool CommandKeyPressed => _commandKeyPressed;

    public void SetCommandKeyPressed(bool pressed)
    {
        this._commandKeyPressed = pressed;
        this.RaiseStateChanged();
    }

    public bool AltKeyPressed => _altKeyPressed;

    public void SetAltKeyPressed(bool pressed)
    {
        this._altKeyPressed = pressed;
        this.RaiseStateChanged();
    }


    public void ResetAllModifiers()
    {
        bool hadAnyModifier = _commandKeyPressed || _shiftKeyPressed || _altKeyPressed;

        _commandKeyPressed = false;
        _shiftKeyPressed = false;
        _altKeyPressed = false;

        // Only notifies when something was actually cleared, so resetting an idle keyboard stays
        // silent.
        if (hadAnyModifier)
        {
            RaiseStateChanged();
        }
    }
}
