/*
 * Immutable records that describe a backup: its schema version, type, optional reason, creation
 * time, application details, source folder totals, and one entry per file with its size, SHA-256
 * hash and last-modified time. A single shared options object writes them as indented camelCase
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALBENOR.Utils.Migration;

public sealed record BackupManifest(
    int SchemaVersion,
    string BackupType,
    string? Reason,
    DateTime CreatedAtUtc,
    BackupRalbenorInfo Ralbenor,
    BackupSourceInfo Source,
    IReadOnlyList<BackupFileEntry> Files)
{
    /// <summary>
    /// One shared instance; use it for both writing and reading so the camelCase property names
    /// match in both directions.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
}

public sealed record BackupRalbenorInfo(
    string Version,
    int FormatVersion,
    int PreviousFormatVersion,
    string Platform);

public sealed record BackupSourceInfo(
    string ShowsFolder,
    int FileCount,
    long TotalSizeBytes);

public sealed record BackupFileEntry(
    string RelativePath,
    long SizeBytes,
    string Sha256,
    DateTime LastModifiedUtc);
