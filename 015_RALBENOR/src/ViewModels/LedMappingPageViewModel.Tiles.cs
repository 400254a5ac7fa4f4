using RALBENOR.Avalonia.Application;
using RALBENOR.Avalonia.Interfaces.LedMapping;
using RALBENOR.Avalonia.Managers.LedMapping;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Pages.LedMapping;
using RALBENOR.Avalonia.Services.Settings;
using RALBENOR.Avalonia.Utility;
using RALBENOR.Avalonia.Utility.EventArgs;
using RALBENOR.Commands.Base;
using RALBENOR.Commands.Canvas;
using RALBENOR.Commands.Specific;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.Show;
using RALBENOR.Mutations.Show;
using RALBENOR.Models.LedMapping;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Interfaces;
using RALBENOR.ViewModels.Managers.LedMapping;
using RALBENOR.ViewModels.Pages.LedMapping;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using Avalonia.ReactiveUI;
using RALBENOR.Utils;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel {
}
