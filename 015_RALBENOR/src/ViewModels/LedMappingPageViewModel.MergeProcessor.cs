using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Models.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using ReactiveUI;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel {
}
