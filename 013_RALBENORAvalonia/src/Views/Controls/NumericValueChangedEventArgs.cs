/*
 * Event data holding a numeric value's old and new doubles, both set once in the constructor and
 * read-only afterwards.
 */
using System;

namespace RALBENOR.Avalonia.Views.Controls;

public class NumericValueChangedEventArgs : EventArgs
{
    public double OldValue { get; }
    public double NewValue { get; }

    public NumericValueChangedEventArgs(double oldValue, double newValue)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }
}
