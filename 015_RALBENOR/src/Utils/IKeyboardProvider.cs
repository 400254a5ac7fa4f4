using System;

namespace RALBENOR.Utils
{
    /// <summary>
    /// Which modifier keys are held; StateChanged is raised when any of them changes.
    /// </summary>
    public interface IKeyboardProvider
    {
        bool ShiftKeyPressed { get; }
        bool CommandKeyPressed { get; }
        bool AltKeyPressed { get; }
        event EventHandler? StateChanged;
    }
}
