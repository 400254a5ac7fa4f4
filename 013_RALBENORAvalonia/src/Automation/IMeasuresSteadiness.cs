using RALBENOR.Data.Services;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Measures the steadiness of UI presentation.
/// </summary>
public interface IMeasuresSteadiness
{
    /// <summary>
    /// Measures the steadiness of UI presentation.
    /// </summary>
    /// <param name="withPicture">Whether to record a picture.</param>
    Task<UiSteadiness> MeasureSteadinessAsync(bool withPicture = false);
}
