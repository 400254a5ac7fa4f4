/*
 * Progress state of a step: to do, next, done, or warning.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace RALBENOR.Avalonia.Views.Controls;

public enum RalbenorStepState
{
    Todo,
    Next,
    Done,
    Warning
}
