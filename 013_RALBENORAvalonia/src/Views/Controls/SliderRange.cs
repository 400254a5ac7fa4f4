using Avalonia;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// A warmup slider's travel range.
/// </summary>
public readonly record struct SliderRange(double Lower, double Upper);
