/*
 * Phase of an LED box; Begin is an alias that equals Start.
 */
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace RALBENOR.Avalonia.Views.Controls;

public enum LedBoxPhase { None, Start, Continue, Begin = Start }
