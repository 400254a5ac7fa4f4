using System.Reactive.Linq;
using RALBENOR.Commands.Specific;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Models.LedMapping;
using RALBENOR.Mutations.Show;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using RALBENOR.Avalonia.Models;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using SkiaSharp;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel {
}
