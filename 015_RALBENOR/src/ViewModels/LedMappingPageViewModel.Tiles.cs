using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Commands.Canvas;
using RALBENOR.Commands.Specific;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Enums;
using RALBENOR.Mutations.Show;
using RALBENOR.Models.LedMapping;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using Avalonia.ReactiveUI;
using RALBENOR.Utils;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel {
}
