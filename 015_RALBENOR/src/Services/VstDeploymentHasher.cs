using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RALBENOR.Services;

/// <summary>
/// Computes SHA-256 hashes of VST bundle files and manages the deployment marker file.
/// </summary>
public static class VstDeploymentHasher
{
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Computes the SHA-256 hash of a file as a lowercase hex string.
    /// Returns null if the file does not exist.
    /// </summary>
    public static string? ComputeBundleHash(string filePath)
    {
        // A missing bundle gives null, which IsDeploymentNeeded compares as an absent hash.
        if (!File.Exists(filePath)) return null;
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Reads the deployment marker.
    /// Returns null if marker doesn't exist or is unreadable.
    /// </summary>
    public static VstDeploymentMarker? ReadMarker(string markerPath)
    {
        if (!File.Exists(markerPath)) return null;
        try
        {
            // Corrupt or partial JSON is treated like a missing marker, so deployment is forced
            // rather than the read failing.
            return JsonSerializer.Deserialize<VstDeploymentMarker>(File.ReadAllText(markerPath), _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes a deployment marker to a temporary file and then moves it into place.
    /// </summary>
    public static void WriteMarker(string markerPath, VstDeploymentMarker marker)
    {
        var dir = Path.GetDirectoryName(markerPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // Writing to a sibling temp file and then moving it over the target means a reader never
        // sees a half-written marker.
        var tempPath = markerPath + ".tmp";
        var json = JsonSerializer.Serialize(marker, _jsonOptions);
        File.WriteAllText(tempPath, json);
        // The overwrite flag is needed because the marker normally already exists after the first
        // deployment.
        File.Move(tempPath, markerPath, true);
    }

    /// <summary>
    /// Returns true if bundle hashes don't match the stored marker, or marker is missing,
    /// or the marker's schema version is not 2.
    /// </summary>
    public static bool IsDeploymentNeeded(string vst3Hash, string? auHash, VstDeploymentMarker? marker)
    {
        if (marker == null) return true;
        // Markers written with any other schema are not trusted and cause redeployment.
        if (marker.SchemaVersion != 2) return true;
        // A null AuHash equals a null auHash, so a bundle with no AU part matches a marker that
        // recorded none.
        return marker.Vst3Hash != vst3Hash || marker.AuHash != auHash;
    }
}
