using RALBENOR.Avalonia.Interfaces.LedMapping;
using RALBENOR.Avalonia.Interfaces.MergeProcessor;
using RALBENOR.Avalonia.Interfaces.Windowing;
using RALBENOR.Avalonia.Managers;
using RALBENOR.Avalonia.Managers.LedMapping;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Pages.LedMapping;
using RALBENOR.Avalonia.Services;
using RALBENOR.Avalonia.Services.Base;
using RALBENOR.Avalonia.Services.Windowing;
using RALBENOR.Avalonia.Utility;
using RALBENOR.Avalonia.Utility.Value;
using RALBENOR.Avalonia.ViewModels.MergeProcessor;
using RALBENOR.Commands.Base;
using RALBENOR.Commands.MergeProcessor;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Models.LedMapping;
using RALBENOR.Models.Merge;
using RALBENOR.Utils.OutputHandlers.MergeProcessor;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Controls.Windows;
using RALBENOR.ViewModels.Managers;
using RALBENOR.ViewModels.MergeProcessor;
using RALBENOR.ViewModels.Pages.LedMapping;
using RALBENOR.Windowing;
using ReactiveUI;
using RALBENOR.Avalonia.Utility.EventArgs;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel {
}
