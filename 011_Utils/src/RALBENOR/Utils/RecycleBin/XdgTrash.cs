/*
 * Moves files and folders into the per-user trash by renaming each into files/ and writing a
 * matching .trashinfo record into info/. If any move fails, the items already moved by the same
 * call are put back. DeletePermanently is the separate fallback. Both report through
 * RecycleOutcome, and the UniqueName and Move helpers serve both the forward move and the
 * roll-back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RALBENOR.Utils.Interfaces;

namespace RALBENOR.Utils.RecycleBin;

/// <summary>
/// The trash of Linux and other freedesktop systems: the home trash of the FreeDesktop.org Trash
/// specification ($XDG_DATA_HOME/Trash, with files/ and info/*.trashinfo), so deleted shows can be
/// restored from the desktop's trash. A path on another volume can't be renamed into it and is
/// answered with CantRecycle, which lets the caller offer a permanent delete.
/// </summary>
public sealed class XdgTrash : ISystemRecycleBin
{
    private readonly string _trashRoot;

    public XdgTrash(string? trashRoot = null)
    {
        // An explicit root wins. Otherwise XDG_DATA_HOME is used when it is set and non-empty,
        // else the home folder's .local/share, with "Trash" appended; for example, /home/u gives
        // /home/u/.local/share/Trash.
        _trashRoot = trashRoot ?? Path.Combine(
            Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } dataHome
                ? dataHome
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
            "Trash");
    }

    public RecycleOutcome Recycle(IReadOnlyList<string> paths)
    {
        string files = Path.Combine(_trashRoot, "files");
        string info = Path.Combine(_trashRoot, "info");
        // Records each completed move so the catch can undo the moves in reverse order.
        var done = new List<(string Original, string Trashed, string Info)>();
        try
        {
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(info);
            foreach (var path in paths)
            {
                // Trimming the trailing separator makes GetFileName return the folder's name
                // instead of an empty string for a path such as "shows/A/".
                string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
                // Paths that no longer exist are skipped silently and don't count as a failure.
                if (!File.Exists(full) && !Directory.Exists(full))
                    continue;
                string name = UniqueName(files, info, Path.GetFileName(full));
                string infoPath = Path.Combine(info, name + ".trashinfo");
                // The record is written before the move. The path is percent-encoded with its
                // slashes kept, and the deletion date is local time without a zone.
                File.WriteAllText(infoPath,
                    $"[Trash Info]\nPath={Uri.EscapeDataString(full).Replace("%2F", "/")}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
                string trashed = Path.Combine(files, name);
                try
                {
                    Move(full, trashed);
                }
                catch
                {
                    // Removing the record stops a failed move from leaving an orphan entry. The
                    // rethrow reaches the outer catch, which rolls back the earlier items.
                    File.Delete(infoPath);
                    throw;
                }
                done.Add((full, trashed, infoPath));
            }
            // Moved is also returned when the list was empty or every path was skipped.
            return new RecycleOutcome(RecycleResult.Moved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Items already trashed are put back, so a failed recycle leaves everything in place.
            for (int i = done.Count - 1; i >= 0; i--)
            {
                try
                {
                    Move(done[i].Trashed, done[i].Original);
                    File.Delete(done[i].Info);
                }
                catch (Exception restoreEx) when (restoreEx is IOException or UnauthorizedAccessException)
                {
                    return new RecycleOutcome(RecycleResult.Failed,
                        $"{ex.Message} Couldn't move '{done[i].Original}' back out of the trash: {restoreEx.Message}.");
                }
            }
            // Access denied reports Failed. Any other IO error, such as a rename across volumes,
            // reports CantRecycle so a permanent delete can be offered.
            return ex is UnauthorizedAccessException
                ? new RecycleOutcome(RecycleResult.Failed, ex.Message)
                : new RecycleOutcome(RecycleResult.CantRecycle, ex.Message);
        }
    }

    /// <summary>
    /// Stops at the first failure, and paths before it are already gone. Missing paths are skipped,
    /// and success is reported as Moved.
    /// </summary>
    public RecycleOutcome DeletePermanently(IReadOnlyList<string> paths)
    {
        foreach (var path in paths)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
                else if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new RecycleOutcome(RecycleResult.Failed, $"'{path}' couldn't be deleted: {ex.Message}");
            }
        }
        return new RecycleOutcome(RecycleResult.Moved);
    }

    private static string UniqueName(string files, string info, string name)
    {
        string candidate = name;
        // Appends .2, .3 and so on until neither a record nor an item in files/ uses the name. If
        // "Show" and "Show.2" are both taken, the result is "Show.3".
        for (int i = 2; File.Exists(Path.Combine(info, candidate + ".trashinfo"))
                        || File.Exists(Path.Combine(files, candidate))
                        || Directory.Exists(Path.Combine(files, candidate)); i++)
        {
            candidate = $"{name}.{i}";
        }
        return candidate;
    }

    /// <summary>
    /// A folder needs Directory.Move, and anything else goes through File.Move.
    /// </summary>
    private static void Move(string from, string to)
    {
        if (Directory.Exists(from))
            Directory.Move(from, to);
        else
            File.Move(from, to);
    }
}
