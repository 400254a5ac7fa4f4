namespace RALBENOR.Utils.Interfaces;

/// <summary>Where the fixture library database updates come from.</summary>
public interface IDevicesDatabaseProvider
{
    /// <summary>Whether the stored cloud credentials allow a library download.</summary>
    bool RalvoVoCredentialsAreValid { get; }
}
