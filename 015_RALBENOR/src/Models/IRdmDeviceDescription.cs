using DORMEREL.Devices.Data.Rdm;

namespace RALBENOR.Models;

#nullable enable

/// <summary>
/// RDM device found during discovery, selectable in device lists.
/// </summary>
public interface IRdmDeviceDescription
{
    /// <summary>
    /// Full device branch description. Normally obtained from it's uid.
    /// </summary>
    UniqueBranchDescription BranchDescription { get; }

    /// <summary>
    /// Text form of the RDM unique identifier from which the branch description is normally taken.
    /// </summary>
    string Uid { get; }

    string Description { get; set; }

    /// <summary>
    /// For debugging.
    /// </summary>
    string SoftwareVersion { get; set; }

    /// <summary>
    /// For debugging.
    /// </summary>
    string BootSoftwareVersion { get; set; }

    bool IsSelected { get; set; }
}
