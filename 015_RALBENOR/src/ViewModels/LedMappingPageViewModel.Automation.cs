using System.Reactive.Linq;
using RALBENOR.Avalonia.BindItems;
using RALBENOR.Avalonia.Dispatchers;
using RALBENOR.Avalonia.Interfaces.LedMapping;
using RALBENOR.Avalonia.Interfaces.MergeProcessor;
using RALBENOR.Avalonia.Managers.LedMapping;
using RALBENOR.Avalonia.Pages.LedMapping;
using RALBENOR.Avalonia.Services;
using RALBENOR.Avalonia.Services.Automation;
using RALBENOR.Avalonia.Services.Base;
using RALBENOR.Avalonia.Services.Bindings;
using RALBENOR.Avalonia.Services.Windowing;
using RALBENOR.Avalonia.Utility;
using RALBENOR.Avalonia.Utility.Value;
using RALBENOR.Avalonia.Managers;
using RALBENOR.Avalonia.ViewModels.MergeProcessor;
using RALBENOR.Commands.Base;
using RALBENOR.Commands.Specific;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.Show;
using RALBENOR.Models.LedMapping;
using RALBENOR.Mutations.Show;
using RALBENOR.Rendering.Managers;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Controls.Windows;
using RALBENOR.ViewModels.Interfaces;
using RALBENOR.ViewModels.Managers;
using RALBENOR.ViewModels.Managers.LedMapping;
using RALBENOR.ViewModels.MergeProcessor;
using RALBENOR.ViewModels.Pages.LedMapping;
using RALBENOR.ViewModels.Pages.SceneRegistry;
using RALBENOR.ViewModels.Show;
using RALBENOR.Avalonia.Models;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.Windowing;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using SkiaSharp;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel {
}
