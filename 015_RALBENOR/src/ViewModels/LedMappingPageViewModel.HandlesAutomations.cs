using RALBENOR.Avalonia.Dispatchers;
using RALBENOR.Avalonia.Interfaces.Managers.Show;
using RALBENOR.Avalonia.Interfaces.Services;
using RALBENOR.Avalonia.Models.Show;
using RALBENOR.Avalonia.Pages.LedMapping.Scenes;
using RALBENOR.Avalonia.Services.Exporting;
using RALBENOR.Avalonia.Services.json;
using RALBENOR.Avalonia.Services.Show;
using RALBENOR.Avalonia.Toasts;
using RALBENOR.Avalonia.Utility;
using RALBENOR.Data.Models.Show;
using RALBENOR.Mutations.Show;
using RALBENOR.Services;
using RALBENOR.Services.Filtering;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Controls.Windows;
using RALBENOR.ViewModels.Interfaces;
using RALBENOR.ViewModels.Managers;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using Avalonia.ReactiveUI;
using RALBENOR.Avalonia.Interfaces.LedMapping;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Pages.LedMapping.LedMappingPage.Extensions;
using RALBENOR.Avalonia.Requests.LedMapping;
using RALBENOR.Avalonia.Services;
using RALBENOR.Avalonia.ViewModels.Windows;
using RALBENOR.Models.LedMapping;
using RalvoVo.Contracts.FeatureFlags;
using RALBENOR.Commands.Specific;
using RALBENOR.ViewModels.Dialogs;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel {
}
