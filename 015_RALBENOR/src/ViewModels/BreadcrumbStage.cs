namespace RALBENOR.ViewModels;

/// <summary>
/// Layout stage advertised by tiles in the devices-page breadcrumb strip.
/// The strip picks the highest stage where the summed implicit widths fit
/// the available width; <see cref="BreadcrumbStage.Chip"/> is the always-fits
/// terminal state. Higher enum value = more aggressive collapse.
/// </summary>
/// <remarks>
/// Stages map to where the vertical delimiter bars vanish:
///   <see cref="Full"/>         — everything visible
///   <see cref="NoShow"/>       — show tile hidden, slot/rail stays visible
///   <see cref="ProgramOnly"/>  — program tile hidden, page tile stays visible
///   <see cref="Chip"/>         — incoming tile collapses to breadcrumb-label width
/// </remarks>
public enum BreadcrumbStage
{
    /// <summary>
    /// Ordered from least to most collapsed. The layout relies on these numbers rising.
    /// </summary>
    Full = 0,
    NoShow = 1,
    ProgramOnly = 2,
    /// <summary>
    /// Must stay the highest value, since it is the state that always fits.
    /// </summary>
    Chip = 3
}
