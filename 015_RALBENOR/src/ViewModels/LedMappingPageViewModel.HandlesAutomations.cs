using RALBENOR.Mutations.Show;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using Avalonia.ReactiveUI;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Models.LedMapping;
using RALBENOR.Commands.Specific;
using RALBENOR.ViewModels.Dialogs;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel {
}
