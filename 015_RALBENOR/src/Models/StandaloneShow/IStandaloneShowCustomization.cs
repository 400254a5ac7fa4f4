using RALBENOR.Models.Enums;

namespace RALBENOR.Models.StandaloneShow;

#nullable enable

/// <summary>
/// Localized text used when showing standalone show export parameters.
/// </summary>
public interface IEshowParametersLocalization
{
    string OutputOnPorts { get; }
}

public interface IStandaloneShowCustomization
{
    /// <summary>
    /// Returns localization for "There is a Standalone Show on the Device"
    /// </summary>
    string ThereIsShowOnDevice { get; }

    /// <summary>
    /// Returns localization for "It is recommended to export Standalone Show from the Device, before deleting it"
    /// </summary>
    string ShowExportFromDeviceRecommendation { get; }

    /// <summary>
    /// Returns localization for deleting the Standalone Show on the Device
    /// </summary>
    string DeleteShowOnDevice { get; }

    /// <summary>
    /// Returns imperative verb for "Import from device" localization
    /// </summary>
    string ImportToDevice { get; }

    /// <summary>
    /// Returns imperative verb for "Upload to device" localization
    /// </summary>
    string UploadToDevice { get; }

    /// <summary>
    /// Returns localization for "Choose the file to save the Standalone Show to"
    /// </summary>
    string ChooseSaveStandaloneShowFile { get; }

    /// <summary>
    /// Returns localization for e.g.:
    ///     Standalone Show (*.eshow)|*.eshow|Auto-Gen Standalone Show (*.azip)|*.azip
    /// </summary>
    string ChooseStandaloneShowFileDescription { get; }

    /// <summary>
    /// Localized text for the export parameter view.
    /// </summary>
    IEshowParametersLocalization EshowParametersLocalization { get; }

    /// <summary>
    /// Tells whether the standalone show supports DMX input.
    /// </summary>
    bool DmxInputSupport { get; }
}
