using RALBENOR.Avalonia.Dispatchers;
using RALBENOR.Avalonia.Managers;
using RALBENOR.Avalonia.Managers.LedMapping;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Pages.LedMapping;
using RALBENOR.Avalonia.Services.Base;
using RALBENOR.Avalonia.Services.Settings;
using RALBENOR.Avalonia.Utility;
using RALBENOR.Avalonia.Utility.EventArgs;
using RALBENOR.Commands.Base;
using RALBENOR.Commands.Specific;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Mutations.Show;
using RALBENOR.Models.LedMapping;
using RALBENOR.Models.Settings;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Interfaces;
using RALBENOR.ViewModels.Managers.LedMapping;
using RALBENOR.ViewModels.Pages.LedMapping;
using RALBENOR.Windowing;
using ReactiveUI;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel {
}
