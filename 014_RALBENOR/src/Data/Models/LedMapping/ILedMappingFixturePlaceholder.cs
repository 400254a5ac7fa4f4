/*
 * LED-mapping placeholder whose only contract is an ICommand that selects it.
 */
using System.Windows.Input;

namespace RALBENOR.Data.Models.LedMapping;

public interface ILedMappingFixturePlaceholder
{
    ICommand SelectCommand { get; }
}
