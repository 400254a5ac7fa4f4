/*
 * Rotation in whole degrees with read-only minimum, maximum and step.
 */
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.ViewModels.Controls.LedMapping
{
    public interface IRotationViewModel
    {
        int Degrees { get; set; }
        int DegreesMax { get; }
        int DegreesMin { get; }
        int Step { get; }
    }
}
