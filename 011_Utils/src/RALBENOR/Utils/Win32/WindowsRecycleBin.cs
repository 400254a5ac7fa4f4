/*
 * Carries out one recycle or permanent delete per call through the shell's IFileOperation. Paths
 * are normalized and checked to exist, each is wrapped as a shell item with its own
 * DeleteProgressSink, and the whole batch is performed at once. MapOutcome turns the sinks'
 * records, the batch result and the aborted flag into a RecycleOutcome, checking each path's own
 * report first. When a recycle fails, RestoreRecycled moves items already in the Recycle Bin back
 * and removes their info files; a failed permanent delete instead lists what is already gone.
 */
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.RecycleBin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;

namespace RALBENOR.Utils.Win32
{
    /// <summary>
    /// Moves files and folders to the Windows <b>Recycle Bin</b>, or deletes them permanently, using the <c>IFileOperation</c> COM interface with its confirmation and error dialogs turned off.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class WindowsRecycleBin : ISystemRecycleBin
    {
        #region Flags and constants

        private const UInt32 FofSilent = 0x4; // FOF_SILENT
        private const UInt32 FofNoConfirmation = 0x10; // FOF_NOCONFIRMATION
        private const UInt32 FofNoConfirmMkDir = 0x200; // FOF_NOCONFIRMMKDIR
        private const UInt32 FofNoErrorUi = 0x400; // FOF_NOERRORUI
        /// <summary>
        /// 0x4 + 0x10 + 0x200 + 0x400 = 0x614.
        /// </summary>
        private const UInt32 QuietFlags = 0x614; // FOF_SILENT | FOF_NOCONFIRMATION | FOF_NOCONFIRMMKDIR | FOF_NOERRORUI
        private const UInt32 FofxRecycleOnDelete = 0x80000; // FOFX_RECYCLEONDELETE
        private const UInt32 FofxEarlyFailure = 0x100000; // FOFX_EARLYFAILURE
        private const UInt32 FofxAddUndoRecord = 0x20000000; // FOFX_ADDUNDORECORD

        /// <summary>
        /// Recycle and permanent delete differ only by FofxRecycleOnDelete and FofxAddUndoRecord.
        /// </summary>
        private const UInt32 DeleteFlags = QuietFlags | FofxEarlyFailure; // What a permanent delete passes.
        private const UInt32 RecycleFlags = DeleteFlags | FofxRecycleOnDelete | FofxAddUndoRecord; // What a recycle passes.
        /// <summary>
        /// Only the quiet flags, so moving items back out shows no dialog and sets none of the FOFX
        /// flags.
        /// </summary>
        private const UInt32 RestoreFlags = QuietFlags; // What moving an item back out of the Recycle Bin passes.

        /// <summary>Errors that mean a file is open in another program.</summary>
        private static readonly HashSet<Int32> InUseErrors = new()
        {
            unchecked((Int32)0x80270027), // COPYENGINE_E_SHARING_VIOLATION_SRC
            unchecked((Int32)0x80270028), // COPYENGINE_E_SHARING_VIOLATION_DEST
            unchecked((Int32)0x80070020), // HRESULT_FROM_WIN32(ERROR_SHARING_VIOLATION)
            unchecked((Int32)0x80070021), // HRESULT_FROM_WIN32(ERROR_LOCK_VIOLATION)
        };

        #endregion

        /// <summary>
        /// One wrapper factory for the class; WrapComObject asks it for a unique instance per
        /// pointer, so Release can end one wrapper without touching another.
        /// </summary>
        private static readonly StrategyBasedComWrappers ComWrappers = new();

        public RecycleOutcome Recycle(IReadOnlyList<String> paths) => Perform(paths, true);

        public RecycleOutcome DeletePermanently(IReadOnlyList<String> paths) => Perform(paths, false);

        private static RecycleOutcome Perform(IReadOnlyList<String> requested, Boolean recycle)
        {
            // paths, items and sinks stay index-aligned: MapOutcome and RestoreRecycled pair
            // paths[i] with sinks[i].
            List<String> paths = requested.Select(c => Path.TrimEndingDirectorySeparator(Path.GetFullPath(c))).ToList();
            IFileOperation? operation = null;
            List<IShellItem> items = new(paths.Count);
            List<DeleteProgressSink> sinks = new(paths.Count);

            // Checked up front, so a missing path gets a plain explanation.
            foreach (String path in paths)
            {
                // Runs before any COM object exists, so returning here leaves nothing to release
                // and never enters the try below.
                if (!Exists(path))
                {
                    return new RecycleOutcome(RecycleResult.Failed, $"'{path}' isn't there.");
                }
            }

            try
            {
                foreach (String path in paths)
                {
                    // A shell item that can't be made stops the call; items made so far are
                    // released by the finally.
                    if (!TryCreateShellItem(path, out IShellItem item, out Int32 itemResult))
                    {
                        return new RecycleOutcome(RecycleResult.Failed, $"Windows can't find '{path}' ({DescribeError(itemResult)}).");
                    }
                    items.Add(item);
                }

                if (!TryCreateFileOperation(out IFileOperation created, out Int32 createResult))
                {
                    return new RecycleOutcome(RecycleResult.Failed, "Windows' file operations aren't available (" + DescribeError(createResult) + ").");
                }

                operation = created;
                operation.SetOperationFlags(recycle ? RecycleFlags : DeleteFlags);

                // Each item gets its own sink, which records what happened to that item alone.
                for (Int32 index = 0; index < items.Count; index++)
                {
                    sinks.Add(new DeleteProgressSink(items[index], recycle));
                    operation.DeleteItem(items[index], sinks[index]);
                }

                // The HRESULT is kept, not thrown, so MapOutcome can weigh it after the per-item
                // reports.
                Int32 result = operation.PerformOperations();
                operation.GetAnyOperationsAborted(out Boolean aborted);
                RecycleOutcome outcome = MapOutcome(paths, recycle, sinks, result, aborted);
                // A permanent delete is never rolled back; only a failed recycle goes on to
                // restoring.
                if (!recycle || outcome.Result == RecycleResult.Moved)
                {
                    return outcome;
                }

                // The recycle failed: move back whatever was recycled before it gave up.
                List<String> notRestored = RestoreRecycled(paths, sinks);
                // If every path exists again, the original reason stands; otherwise the missing
                // ones are appended, e.g. "...Couldn't move back out of the Recycle Bin: 'C:\b'."
                return notRestored.Count == 0
                    ? outcome
                    : new RecycleOutcome(RecycleResult.Failed, outcome.Reason + " Couldn't move back out of the Recycle Bin: " + QuoteList(notRestored) + ".");
            }
            catch (SystemException exception)
            {
                // A COMException from a shell call is a SystemException and becomes a Failed
                // outcome with its message.
                return new RecycleOutcome(RecycleResult.Failed, exception.Message);
            }
            finally
            {
                // Reached on every exit from the try, early returns included, so wrappers are
                // released and sinks disposed before the call ends.
                Release(operation);
                foreach (IShellItem item in items)
                {
                    Release(item);
                }

                foreach (DeleteProgressSink sink in sinks)
                {
                    sink.Dispose();
                }
            }
        }

        /// <summary>
        /// Maps what the progress sinks recorded and an <see cref="IFileOperation"/> perform/abort result onto an outcome, with each path's own failure tried first.
        /// </summary>
        private static RecycleOutcome MapOutcome(List<String> paths, Boolean recycle, List<DeleteProgressSink> sinks, Int32 result, Boolean aborted)
        {
            // Sinks are checked in path order and the first one that reports anything decides;
            // only when none does are the batch HRESULT, then the aborted flag, then the paths'
            // existence consulted.
            for (Int32 index = 0; index < sinks.Count; index++)
            {
                String path = paths[index];
                if (sinks[index].RefusedPermanentDelete)
                {
                    return new RecycleOutcome(RecycleResult.CantRecycle, paths.Count == 1
                        ? $"'{path}' can't go to the Recycle Bin on this drive."
                        : $"Windows can't put these {paths.Count} items in the Recycle Bin: one of them is on a drive without one.");
                }

                // Example: sinks[1] reporting 0x80070020 finds it in InUseErrors and yields InUse
                // for paths[1]; any other code yields Failed.
                if (sinks[index].FirstDeleteFailure is Int32 failure)
                {
                    if (!InUseErrors.Contains(failure))
                    {
                        return new RecycleOutcome(RecycleResult.Failed, $"'{path}' {NotDoneText(recycle)} ({DescribeError(failure)}).{AlreadyGoneText(paths, recycle)}");
                    }
                    return new RecycleOutcome(RecycleResult.InUse, $"'{path}' is in use by another app ({DescribeError(failure)}).{AlreadyGoneText(paths, recycle)}");
                }
            }
            // An HRESULT with the high bit set is negative as an Int32, so this catches every
            // failure code.
            if (result < 0)
            {
                return new RecycleOutcome(RecycleResult.Failed, $"{Subject(paths)} {NotDoneText(recycle)} ({DescribeError(result)}).{AlreadyGoneText(paths, recycle)}");
            }
            if (aborted)
            {
                return new RecycleOutcome(RecycleResult.Failed, Subject(paths) + " was stopped by Windows before it finished." + AlreadyGoneText(paths, recycle));
            }

            // Nothing reported a failure: the paths must also be gone.
            String? remaining = paths.FirstOrDefault(Exists);
            // The shell reported nothing wrong but a path still exists, so the first such path is
            // named.
            return remaining is null ? new RecycleOutcome(RecycleResult.Moved) : new RecycleOutcome(RecycleResult.Failed, $"'{remaining}' is still there." + AlreadyGoneText(paths, recycle));
        }

        /// <summary>
        /// Tries to move each item the progress sinks recorded as recycled back out of the Recycle Bin, and returns the paths that are still missing afterwards. Best-effort.
        /// </summary>
        private static List<String> RestoreRecycled(List<String> paths, List<DeleteProgressSink> sinks)
        {
            // Collected first so the finally can release every wrapper made, even if a later step
            // throws.
            List<RecycledItem> recycled = new();
            IFileOperation? operation = null;
            try
            {
                for (Int32 index = 0; index < sinks.Count; index++)
                {
                    // Zero means the sink holds no recycled item for this path; a nonzero pointer
                    // is wrapped at once.
                    nint pointer = sinks[index].TakeRecycled();
                    if (pointer != 0)
                    {
                        RecycledItem item = new(paths[index], WrapComObject<IShellItem>(pointer));
                        recycled.Add(item);

                        // The folder the item was recycled from, to move it back into.
                        TryCreateShellItem(Path.GetDirectoryName(item.OriginalPath), out item.BinFolder, out _);
                        // Read before the move back, because RemoveRecycleInfo needs the item's
                        // location inside the Recycle Bin.
                        item.RecyclePath = GetFileSystemPath(item.RecycledItem2);
                    }
                }

                // If the operation can't be created nothing is moved, and the final check reports
                // every missing path.
                if (recycled.Count > 0 && TryCreateFileOperation(out IFileOperation? created, out _))
                {
                    operation = created;
                    operation.SetOperationFlags(RestoreFlags);
                    foreach (RecycledItem item in recycled)
                    {
                        // An item whose original folder couldn't be made into a shell item stays
                        // in the Recycle Bin and is reported by the final check.
                        if (item.BinFolder is not null)
                        {
                            // Moved into its original folder under its original file name, which
                            // puts it back at OriginalPath.
                            operation.MoveItem(item.RecycledItem2, item.BinFolder, Path.GetFileName(item.OriginalPath), null);
                        }
                    }
                    // Its result is ignored; success is judged per path by existence below.
                    operation.PerformOperations();
                    foreach (RecycledItem item in recycled)
                    {
                        RemoveRecycleInfo(item.OriginalPath, item.RecyclePath);
                    }
                }
            }
            catch (Exception)
            {
                // Best-effort: what couldn't be moved back is reported by what is still missing.
            }
            finally
            {
                Release(operation);
                foreach (RecycledItem item in recycled)
                {
                    Release(item.RecycledItem2);
                    Release(item.BinFolder);
                }
            }

            // Returns every requested path that is still missing, not only those that were
            // recycled.
            return paths.Where(path => !Exists(path)).ToList();
        }

        /// <summary>
        /// Deletes the <c>$I</c> info file a recycle left in the Recycle Bin for an item that has been moved back out of it.
        /// </summary>
        private static void RemoveRecycleInfo(String originalPath, String? recyclePath)
        {
            // Acts only when the item is back in place and gone from its Recycle Bin path, so an
            // item still in the bin keeps its info file.
            if (recyclePath is null || !Exists(originalPath) || Exists(recyclePath))
            {
                return;
            }
            String fileName = Path.GetFileName(recyclePath);
            // Only a '$R' name has a matching '$I' name: '$RAB12.txt' maps to '$IAB12.txt' in the
            // same folder.
            if (!fileName.StartsWith("$R", StringComparison.Ordinal))
            {
                return;
            }
            try
            {
                File.Delete(Path.Combine(Path.GetDirectoryName(recyclePath)!, "$I" + fileName[2..]));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Not there any more is what was wanted.
            }
        }

        /// <summary>The item's file-system path, or <see langword="null"/> if it hasn't one.</summary>
        private static String? GetFileSystemPath(IShellItem item)
        {
            try
            {
                // The returned buffer is the caller's to free; the inner finally frees it with
                // FreeCoTaskMem even if copying the string throws.
                item.GetDisplayName(0x80058000 /* SIGDN_FILESYSPATH */, out nint name);

                try
                {
                    return Marshal.PtrToStringUni(name);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(name);
                }
            }
            catch (SystemException)
            {
                // An item without a file-system path fails this call with a SystemException, which
                // becomes null.
                return null;
            }
        }

        /// <summary>
        /// A negative result leaves item null; otherwise the raw pointer is wrapped and the
        /// caller's own reference released.
        /// </summary>
        private static Boolean TryCreateShellItem(String path, out IShellItem? item, out Int32 result)
        {
            result = aa.b(path, 0, typeof(IShellItem).GUID, out nint pointer);
            item = result < 0 ? null : WrapComObject<IShellItem>(pointer);
            return item is not null;
        }

        private static Boolean TryCreateFileOperation(out IFileOperation? operation, out Int32 result)
        {
            result = aa.a(aa.pm, 0, 0x17, typeof(IFileOperation).GUID, out nint pointer);
            operation = result < 0 ? null : WrapComObject<IFileOperation>(pointer);
            return operation is not null;
        }

        /// <summary>
        /// True for a file or a folder; used both before and after the operation to judge what is
        /// gone.
        /// </summary>
        private static Boolean Exists(String path) => File.Exists(path) || Directory.Exists(path);

        private static String NotDoneText(Boolean recycle) => recycle ? "wasn't moved to the Recycle Bin" : "wasn't deleted";

        /// <summary>
        /// Example: three paths give "One of 3 items".
        /// </summary>
        private static String Subject(List<String> paths) => paths.Count == 1 ? $"'{paths[0]}'" : $"One of {paths.Count} items";

        private static String QuoteList(IEnumerable<String> paths) => String.Join(", ", from path in paths select $"'{path}'");

        /// <summary>
        /// Only a permanent delete gets this text, since a failed recycle is moved back instead.
        /// Example: deleting 'C:\a.txt' and the folder 'C:\d' after a.txt vanished appends "
        /// Already deleted: 'C:\a.txt'. Some of the files in 'C:\d' may already be deleted."
        /// </summary>
        private static String AlreadyGoneText(List<String> paths, Boolean recycle)
        {
            if (recycle)
            {
                return "";
            }

            List<String> gone = paths.Where(c => !Exists(c)).ToList();
            List<String> folders = paths.Where(Directory.Exists).ToList();
            return (gone.Count == 0 ? "" : " Already deleted: " + QuoteList(gone) + ".")
                + (folders.Count == 0 ? "" : " Some of the files in " + QuoteList(folders) + " may already be deleted.");
        }

        private static String DescribeError(Int32 result)
        {
            String hex = $"0x{unchecked((UInt32)result):X8}";
            // Bits 16–28 hold the HRESULT facility; the mask also drops the sign bits that
            // shifting a negative value brings in. Facility 7 is Win32, whose low 16 bits are a
            // system error code. Example: 0x80070020 gives facility 7, so code 0x20 is looked up;
            // 0x80270027 gives facility 0x27 and reads "error 0x80270027".
            if ((result >> 16 & 0x1FFF) != 7)
            {
                return "error " + hex;
            }
            String message = Marshal.GetPInvokeErrorMessage(result & 0xFFFF);
            // Trailing periods and spaces are trimmed so the hex code can follow after a comma; an
            // empty message falls back to the hex form.
            return String.IsNullOrWhiteSpace(message) ? "error " + hex : message.TrimEnd('.', ' ') + ", " + hex;
        }

        private static T WrapComObject<T>(nint pointer) where T : class
        {
            try
            {
                // UniqueInstance gives this pointer a wrapper of its own, which takes its own
                // reference; the caller's reference is released in the finally even when the cast
                // fails.
                return (T)ComWrappers.GetOrCreateObjectForComInstance(pointer, CreateObjectFlags.UniqueInstance);
            }
            finally
            {
                Marshal.Release(pointer);
            }
        }

        /// <summary>
        /// null or anything that isn't a ComObject is ignored; FinalRelease drops the wrapper's
        /// reference now instead of at garbage collection.
        /// </summary>
        private static void Release(Object? comObject) => (comObject as ComObject)?.FinalRelease();

        /// <summary>An item a failed recycle put in the Recycle Bin, and what is needed to move it back.</summary>
        private sealed class RecycledItem(String originalPath, IShellItem recycledItem)
        {
            private readonly String originalPath = originalPath;

            private readonly IShellItem recycledItem = recycledItem;

            /// <summary>
            /// The item's original parent folder as a shell item, not a Recycle Bin folder; null
            /// when it couldn't be made, and then the item is not moved back.
            /// </summary>
            public IShellItem? BinFolder;

            /// <summary>
            /// Null when the recycled item has no file-system path; RemoveRecycleInfo then does
            /// nothing.
            /// </summary>
            public String? RecyclePath;

            public String OriginalPath => this.originalPath;

            public IShellItem RecycledItem2 => this.recycledItem;
        }
    }
}
