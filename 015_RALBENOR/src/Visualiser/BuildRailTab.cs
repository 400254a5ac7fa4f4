/*
 * Build rail tab choices; None is 0, so an unset field or default(BuildRailTab) reads as None.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Data.ViewModels;
using RALBENOR.Models;
using Projektanker.Icons.Avalonia;

namespace RALBENOR.Visualiser;

public enum BuildRailTab
{
    None,
    Staging,
    Truss
}
