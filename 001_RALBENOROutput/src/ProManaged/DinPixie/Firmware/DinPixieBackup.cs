using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RALBENOR.Data;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware
{
    /// <summary>
    /// Captured show artefact from a DinPixie.
    /// </summary>
    /// <param name="Length">Raw byte length.</param>
    /// <param name="Crc32">CRC32 of <see cref = "Bytes" />.</param>
    /// <param name="Bytes">The raw binary block.</param>
    public sealed record DinPixieBackupShow(uint Length, uint Crc32, byte[] Bytes)
    {
        /// <summary>
        /// Optional and outside the constructor, so it stays null unless set with an initializer or
        /// a with-expression. Like the positional members, it takes part in the record's generated
        /// equality, so two shows that differ only in Title are unequal. Bytes is an array, so that
        /// equality compares it by reference rather than by content.
        /// </summary>
        public string? Title { get; init; }
    }

    /// <summary>
    /// A unit-rooted DinPixie backup — the identity companion to
    /// <see cref = "DinPixieUnitConfig" />. Notes belong to the unit, not the album:
    /// the album is a portable artefact that may live on a server.
    /// </summary>
    /// <param name="UsbSerial">FTDI serial identifying the unit.</param>
    /// <param name="TakenUtc">When the backup was taken.</param>
    /// <param name="Firmware">Firmware seen when the backup was taken.</param>
    /// <param name="Config">Decoded config captured with it.</param>
    /// <param name="Show">Raw show picture, displayed but not interpreted.</param>
    public sealed record DinPixieUnitBackup(
        string UsbSerial,
        System.DateTime TakenUtc,
        DinPixieFirmwareSeen Firmware,
        DinPixieBackupConfig Config,
        DinPixieBackupShow Show)
    {
        /// <summary>How the snapshot came to exist. <see cref="DinPixieBackupKind.Manual" /> by default.</summary>
        public DinPixieBackupKind Kind { get; init; }

        /// <summary>Human label. Optional — the backup is findable by unit and date regardless.</summary>
        public string? Name { get; init; }

        /// <summary>
        /// Why a tool took the snapshot, for example <c>before import</c> or
        /// <c>before reset</c>. Never a version number: firmware, app, and schema each
        /// version independently and have no common order.
        /// </summary>
        public string? Reason { get; init; }

        /// <summary>Stable identity, distinct from the FTDI serial a refitted board replaces.</summary>
        public string? UniqueId { get; init; }

        /// <summary>
        /// Hash of the configuration layout the snapshot was taken against. A record
        /// that cannot be restored as-is can still be read and copied from.
        /// </summary>
        public uint? SchemaHash { get; init; }

        /// <summary>The format identifier of a backup document.</summary>
        public const string Format = "ralbenor.dinpixie.backup";

        /// <summary>The format version this tool writes.</summary>
        public const int FormatVersion = 2;
    }

    /// <summary>
    /// One saved backup as the library sees it: either a readable
    /// <see cref = "DinPixieUnitBackup" />, or the path and a reason it could not be read.
    /// A damaged file in a library should not hide the rest.
    /// </summary>
    /// <param name="Path">Where the file lives.</param>
    /// <param name="Folder">The unit folder it sits under, or empty if it is unfiled.</param>
    /// <param name="Backup">The decoded backup, when it could be read.</param>
    /// <param name="Damage">Why it could not be read, when it could not.</param>
    public sealed record DinPixieBackupInfo(string Path, string Folder, DinPixieUnitBackup? Backup, string? Damage);

    /// <summary>
    /// Outcome of <see cref = "DinPixieBackupStore.Save" />. A failure carries the reason
    /// rather than throwing, following the repository rule of no exceptions for expected
    /// conditions.
    /// </summary>
    /// <param name="Backup">The backup that was read and saved, when one was.</param>
    /// <param name="Path">Where it was written, when it was.</param>
    /// <param name="Failure">Why the device could not be backed up, when it could not.</param>
    public sealed record DinPixieBackupResult(DinPixieUnitBackup? Backup, string? Path, string? Failure)
    {
        /// <summary>Whether a backup was read and written.</summary>
        public bool Succeeded => Backup != null;

        /// <summary>Builds a failed result.</summary>
        public static DinPixieBackupResult Fail(string failure) => new(null, null, failure);
    }
}
