using System.IO;

/// <summary>
///   Applies a save's folder and file changes to a folder as one step, or
///   not at all. Replaced files are kept beside their new ones under
///   <see cref="OldSuffix"/>, and backed-up folders are moved into a numbered
///   folder under the backup root, until the whole step has succeeded. A
///   marker file named <see cref="SavingSuffix"/> in the folder names that
///   backup folder while the step runs, so an interrupted save can be
///   recovered by <see cref="RecoverInterrupted"/>.
/// </summary>
internal sealed class FolderTransaction
{
    internal const string OldSuffix = ".ralbenor-old";
    internal const string SavingSuffix = ".ralbenor-saving";

    readonly string _folder;
    readonly string _backupRoot;
    readonly List<(string Source, string Target)> _fileMoves = new();
    readonly List<string> _folderBackups = new();
    readonly List<(string From, string To)> _directoryMoves = new();

    public FolderTransaction(string folder, string backupRoot)
    {
        _folder = folder;
        _backupRoot = backupRoot;
    }

    /// <summary>
    ///   Moves <paramref name="source"/> onto <paramref name="target"/> at
    ///   Commit, keeping a file already there until the commit succeeds.
    /// </summary>
    public void QueueFileMove(string source, string target)
        => _fileMoves.Add((source, target));

    /// <summary>
    ///   Moves a folder into the backup folder at Commit; the backup is
    ///   removed once the commit succeeds.
    /// </summary>
    public void QueueFolderBackup(string folder)
        => _folderBackups.Add(folder);

    /// <summary>
    ///   Moves a directory at Commit.
    /// </summary>
    public void QueueDirectoryMove(string from, string to)
        => _directoryMoves.Add((from, to));

    /// <summary>
    ///   Applies every queued change. A failure undoes every step already
    ///   made, newest first, and is rethrown. After success the marker, the
    ///   replaced files and the backup folder are removed.
    /// </summary>
    public void Commit()
    {
        // Each step pushes its inverse right after it succeeds, so a failure undoes exactly what
        // was done, newest first.
        var undo = new Stack<Action>();
        var markerPath = Path.Combine(_folder, SavingSuffix);
        // The backup path is chosen before anything moves, so the marker can name it.
        var backupPath = _folderBackups.Count > 0 ? NextBackupPath() : null;
        try
        {
            // The marker is written first, so recovery sees any partly applied save; it holds only
            // the backup folder's name, or nothing when no folder is backed up.
            File.WriteAllText(markerPath, backupPath is null ? "" : Path.GetFileName(backupPath));
            undo.Push(() => File.Delete(markerPath));

            // Directory moves run before file moves, so queued file targets may lie inside a moved
            // directory.
            foreach (var (from, to) in _directoryMoves)
            {
                Directory.Move(from, to);
                undo.Push(() => Directory.Move(to, from));
            }

            foreach (var (source, target) in _fileMoves)
            {
                var directory = Path.GetDirectoryName(target);
                // A directory created here is removed whole on undo, taking with it any file moved
                // in.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                    undo.Push(() => Directory.Delete(directory!, true));
                }
                if (File.Exists(target))
                {
                    // The replaced file stays beside the new one until success; recovery puts it
                    // back if the save is interrupted.
                    File.Move(target, target + OldSuffix, true);
                    undo.Push(() => File.Move(target + OldSuffix, target, true));
                }
                File.Move(source, target);
                undo.Push(() => File.Move(target, source));
            }

            if (backupPath is not null)
            {
                // Created only after the file moves, so undo removes it again before earlier steps
                // are reversed.
                Directory.CreateDirectory(backupPath);
                undo.Push(() => Directory.Delete(backupPath));
            }

            foreach (var folder in _folderBackups)
            {
                // Backed-up folders are kept under their own names, so two with the same last name
                // collide.
                var destination = Path.Combine(backupPath!, Path.GetFileName(folder));
                Directory.Move(folder, destination);
                undo.Push(() => Directory.Move(destination, folder));
            }
        }
        catch
        {
            // Every undo step is tried even when one fails, so as much as possible is restored.
            while (undo.Count > 0)
            {
                try
                {
                    undo.Pop()();
                }
                catch (Exception e)
                {
                    Serilog.Log.Warning("ShowFolderTransaction: could not undo a step: " +
                                        e.Message);
                }
            }
            // Removes a backup root that only this commit created and left empty.
            DeleteIfEmpty(_backupRoot);
            throw;
        }

        // Cleanup runs only after every step succeeded; a failure here is logged, never rethrown,
        // since the save itself is complete.
        TryCleanup(() => File.Delete(markerPath));
        foreach (var (_, target) in _fileMoves)
            TryCleanup(() => File.Delete(target + OldSuffix));
        if (backupPath is not null)
        {
            TryCleanup(() => Directory.Delete(backupPath, true));
            // The backup root is shared, so it is removed only when no other backup remains.
            DeleteIfEmpty(_backupRoot);
        }
    }

    static void DeleteIfEmpty(string folder)
    {
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            TryCleanup(() => Directory.Delete(folder));
    }

    /// <summary>
    ///   The first "name n" under the backup root, counting from 1, that is
    ///   neither a folder nor a file.
    /// </summary>
    string NextBackupPath()
    {
        var name = Path.GetFileName(_folder);
        // Counts from 1 until a free name is found, e.g. "Show 1", then "Show 2".
        for (int n = 1; ; n++)
        {
            var candidate = Path.Combine(_backupRoot, $"{name} {n}");
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
                return candidate;
        }
    }

    /// <summary>
    ///   Recovers every folder in <paramref name="parentFolder"/> from an
    ///   interrupted save, then removes the backup root unless one failed.
    /// </summary>
    public static void RecoverInterrupted(string parentFolder, string backupRoot)
    {
        bool failed = false;
        // A failure in one folder is logged and the others are still recovered.
        foreach (var folder in Directory.Exists(parentFolder) ? Directory.GetDirectories(parentFolder) : [])
        {
            try
            {
                RecoverFolder(folder, backupRoot);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failed = true;
                Serilog.Log.Warning("ShowFolderTransaction: could not check '" + folder +
                                    "' for an interrupted save: " + e.Message);
            }
        }
        // Run only when every folder was recovered, so a backup not moved back because its
        // folder is already in place is removed with the root, and one a failure left is kept.
        TryCleanup(() =>
        {
            if (!failed && Directory.Exists(backupRoot))
                Directory.Delete(backupRoot, true);
        });
    }

    /// <summary>
    ///   Puts replaced files back where the save was interrupted or their
    ///   new file is missing, and otherwise removes them; moves the backed-up
    ///   folders the marker names back where nothing has taken their place.
    /// </summary>
    static void RecoverFolder(string folder, string backupRoot)
    {
        var markerPath = Path.Combine(folder, SavingSuffix);
        bool interrupted = File.Exists(markerPath);

        foreach (var oldFile in Directory.GetFiles(folder, "*" + OldSuffix, SearchOption.AllDirectories))
        {
            var original = oldFile[..^OldSuffix.Length];
            // With the marker present the save did not finish, so the old file always wins;
            // without it, an old file is only kept when its new file is missing.
            if (interrupted || !File.Exists(original))
                TryCleanup(() => File.Move(oldFile, original, true));
            else
                TryCleanup(() => File.Delete(oldFile));
        }

        // With no marker the name stays empty, so no backup folder is restored.
        var backupName = interrupted ? File.ReadAllText(markerPath).Trim() : string.Empty;
        var backupPath = Path.Combine(backupRoot, backupName);
        Exception? moveFailure = null;
        // Only a bare name is used, so the marker cannot point outside the backup root.
        if (backupName.Length > 0 && Path.GetFileName(backupName) == backupName &&
            Directory.Exists(backupPath))
        {
            foreach (var saved in Directory.GetDirectories(backupPath))
            {
                var destination = Path.Combine(folder, Path.GetFileName(saved));
                // A folder already present at the destination is kept, and its backup stays
                // behind.
                if (!Directory.Exists(destination))
                {
                    try
                    {
                        Directory.Move(saved, destination);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        moveFailure = e;
                    }
                }
            }
        }

        // A failed move is reported once the others are tried, and keeps the marker and the
        // backup, so the next start recovers it again.
        if (moveFailure is not null)
            throw moveFailure;
        // The marker is removed last, so a crash during recovery leaves it to be recovered again.
        if (interrupted)
            TryCleanup(() => File.Delete(markerPath));
    }

    static void TryCleanup(Action step)
    {
        try
        {
            step();
        }
        catch (Exception e)
        {
            Serilog.Log.Warning("ShowFolderTransaction: cleanup left a file: " + e.Message);
        }
    }
}
