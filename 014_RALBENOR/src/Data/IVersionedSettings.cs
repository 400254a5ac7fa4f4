namespace RALBENOR.Data;

/// <summary>
/// A settings file that carries its schema version; a loaded file with a version below 1 is a
/// torn write and is rejected.
/// </summary>
public interface IVersionedSettings
{
    int SchemaVersion { get; }
}
