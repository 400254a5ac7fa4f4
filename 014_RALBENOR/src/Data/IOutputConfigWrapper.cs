/*
 * Declares binding operations on an IOutputConfig, which it exposes through OutputConfig. A
 * binding links a program universe number to an output universe number, as the two-number Add
 * overload shows.
 */
using System.Collections.Generic;

namespace RALBENOR.Data;

/// <summary>
/// Universe-binding operations on one output device's settings (<see cref="OutputConfigWrapper"/>).
/// </summary>
public interface IOutputConfigWrapper
{
    IOutputConfig OutputConfig { get; }
    void ClearUniverseBindings();
    void ReplaceUniverseBindings(IEnumerable<UniverseBindingDescription> newBindings);
    IEnumerable<UniverseBindingDescription> GetUniverseBindings();
    UniverseBindingDescription GetUniverseBinding(ushort outputUniverseNumber);
    IEnumerable<ushort> GetBoundOutputUniverses(ushort ralbenorUniverseNumber);
    ushort GetOutputUniverseNumber(UniverseBindingDescription binding);
    IEnumerable<ushort> GetOutputUniverseNumbers();
    IEnumerable<ushort> GetNotBoundOutputUniverseNumbers();
    int GetOutputUniverseOffset(ushort outputUniverseNumber);
    bool IsArtNetConfig();
    /// <summary>
    /// Takes a universe number and a single flat byte array covering the program's universes, and
    /// returns a byte array for that universe.
    /// </summary>
    byte[] GetUniverseData(ushort universeNumber, byte[] ralbenorUniverses);
    string DeviceNameWithAddress { get; }
    void Add(UniverseBindingDescription bindingDescription);
    void Add(ushort ralbenorUniverseNumber, ushort outputUniverseNumber);
    void Delete(UniverseBindingDescription bindingDescription);
    string GetDeviceShortName();
}
