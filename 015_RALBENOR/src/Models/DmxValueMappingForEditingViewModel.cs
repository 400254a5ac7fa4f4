/*
 * Makes a DMX value mapping view model selectable for editing lists.
 */
using RALBENOR.Data.ViewModels;
using RALBENOR.ViewModels.Show;
using RALBENOR.Models;

namespace RALBENOR.Models;

public sealed class DmxValueMappingForEditingViewModel : SelectableItem<DmxValueMappingViewModel>;
