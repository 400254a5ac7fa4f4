namespace RALBENOR.Utils.Interfaces;

/// <summary>Updates of the fixture library database.</summary>
public interface IDevicesDatabaseUpdater
{
    /// <summary>Whether a library update may be downloaded now; asked afresh on every read.</summary>
    bool IsDownloadAllowed { get; }
}
