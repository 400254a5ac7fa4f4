using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.RecycleBin;

namespace RALBENOR.Utils.MacOS;

/// <summary>
/// Moves files into the macOS Trash. Nothing managed lets you trash a file, so this
/// talks to <c>NSFileManager</c> over the Objective-C runtime.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacTrash : ISystemRecycleBin
{
    // Every batch runs inside an autorelease pool (see FlowIterator). NSString,
    // NSURL and NSFileManager hand back autoreleased objects, and on a thread
    // that has no pool of its own nothing else would drain them.

    private const string LibObjC = "/usr/lib/libobjc.A.dylib";

    // NSCocoaError codes, used to sort a failure into InUse and CantRecycle.
    private const string CocoaErrorDomain = "NSCocoaErrorDomain";
    private const long NeitherInUse = 255; // NSFileLockingError
    private const long Inappropriate = 3328; // NSFeatureUnsupportedError

    #region objc_msgSend

    // libobjc's objc_msgSend(self, op, ...), declared once per signature it is
    // called with.

    /// <returns>an autoreleased object.</returns>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint PInvoke(nint self, nint op);

    /// <returns>an autoreleased object.</returns>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint PInvoke(nint self, nint op, nint arg1);

    /// <remarks>Used for integer results.</remarks>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint PInvokeEx(nint self, nint op);

    /// <remarks>trashItemAtURL:resultingItemURL:error:</remarks>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool GetTrueFalse(nint self, nint op, nint arg1
        , out nint resultingItemURL, out nint error
    );

    /// <param name="error">set when the move fails.</param>
    /// <returns>whether the move succeeded.</returns>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool Run(nint self, nint op, nint src
        , nint dest, out nint error
    );

    /// <param name="error">set when the removal fails.</param>
    /// <remarks>removeItemAtURL:error:</remarks>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool RemoveFileAsync(nint self, nint op, nint url, out nint error);

    #endregion

    // Class and selector lookup.

    [DllImport(LibObjC, EntryPoint = "objc_getClass")]
    private static extern nint Class(string name);

    [DllImport(LibObjC, EntryPoint = "sel_registerName")]
    private static extern nint Selector(string name);

    /// <summary>Pushes an autorelease pool.</summary>
    [DllImport(LibObjC, EntryPoint = "objc_autoreleasePoolPush")]
    private static extern nint GetSelector();

    [DllImport(LibObjC, EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void Remove(nint pool);

    delegate RecycleOutcome? RecycleAction(string path, out nint Type);

    #region ISystemRecycleBin

    /// <param name="paths">The files to move into the Trash.</param>
    public RecycleOutcome Recycle(IReadOnlyList<string> paths) => FlowIterator(paths
        , TrashIt, recycle: true
    );

    /// <summary>Same, just without the trip through Trash.</summary>
    /// <param name="paths">The files to permanently delete.</param>
    public RecycleOutcome DeletePermanently(IReadOnlyList<string> paths) => FlowIterator(
        paths, DeleteIt, recycle: false
    );

    #endregion

    #region Helpers

    /// <summary>
    /// Runs <paramref name="perform"/> on every path inside one autorelease pool,
    /// stopping at the first failure.
    /// </summary>
    static RecycleOutcome FlowIterator(IReadOnlyList<string> paths, RecycleAction perform, bool recycle)
    {
        // The count is read once; every path is checked before anything is touched, so a missing
        // path fails the whole batch with nothing moved or deleted.
        int count = paths.Count;
        var full = new List<string>(count);

        foreach (string path in paths)
        {
            // Relative paths resolve against the current directory here, so the reasons and the
            // rollback use the same absolute paths as the Trash calls.
            string fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
            {
                return new RecycleOutcome(RecycleResult.Failed, $"'{fullPath}' isn't there.");
            }
            full.Add(fullPath);
        }

        // One pool spans the whole batch, so Trash URLs collected in free stay alive until Restore
        // has used them; popping it earlier would leave those pointers dangling.
        nint pool = GetSelector();
        try
        {
            var free = new List<nint>(count);
            for (int i = default; i < count; i++)
            {
                // A null outcome means success; cleaned is the URL in the Trash, or zero when
                // deleting.
                RecycleOutcome? pusher = perform(full[i], out nint cleaned);
                if (pusher == null)
                {
                    free.Add(cleaned);
                    continue;
                }

                RecycleOutcome outcome = pusher.GetValueOrDefault();
                // On deletion with i above zero, items 0 to i-1 are already gone for good. For
                // example, a failure on the third path lists the first two.
                if (!recycle && i > 0)
                {
                    // These were deleted, with no Trash to return them from.
                    // Say how far it went.
                    outcome = outcome with { Reason = outcome.Reason + $" Already deleted: {QuoteList(full, i)}." };
                }

                // Only trashed items can be put back; deletions are reported but never undone.
                if (recycle)
                {
                    // free holds one URL per path that succeeded, so it lines up with the first
                    // free.Count entries of full.
                    string reason = Restore(full, free);

                    if (reason != null)
                    {
                        // A partial rollback turns any outcome, including InUse or CantRecycle,
                        // into Failed, since some items stay in the Trash.
                        return new RecycleOutcome(RecycleResult.Failed,
                            $"{outcome.Reason} Couldn't move back out of the Trash: {reason}.");
                    }
                }
                return outcome;
            }
        }
        finally
        {
            Remove(pool);
        }

        // Reached only when every path succeeded, including an empty list.
        return new RecycleOutcome(RecycleResult.Moved, null);
    }

    /// <summary>The first <paramref name="count"/> paths, quoted and comma-separated.</summary>
    private static string QuoteList(List<string> paths, int count)
    {
        return string.Join(", ", paths.GetRange(0, count)
            .ConvertAll(p => $"'{p}'"));
    }

    /// <summary>
    /// Moves back every file the Trash has already taken, in reverse order, to undo
    /// a batch that's about to fail.
    /// </summary>
    /// <param name="cleared">The full paths the Trash has taken so far.</param>
    /// <param name="backUrls">The URLs those files are now at in the Trash (same
    /// length).</param>
    /// <returns>What couldn't be put back, or null when everything is home again.
    /// </returns>
    private static string Restore(List<string> cleared, List<nint> backUrls)
    {
        var undone = new List<string>();

        // Walking backwards undoes the moves in the opposite order to the one they were made in.
        for (int i = backUrls.Count - 1; i >= 0; i--)
        {
            RecycleOutcome? result = Try(cleared[i], (manager, url) =>
                    backUrls[i] != IntPtr.Zero && Run(manager, Selector("moveItemAtURL:toURL:error:"),
                    backUrls[i], url, out nint error) ? null
                    : new RecycleOutcome(RecycleResult.Failed, null)
            );

            if (result != null)
            {
                undone.Add($"'{cleared[i]}'");
            }
        }

        return undone.Count == 0 ? null : string.Join(", ", undone);
    }

    /// <summary>Puts one file in the Trash; the URL it landed at is the second answer.</summary>
    private static RecycleOutcome? TrashIt(string path, out nint resultingItemURL)
    {
        string fullPath = path;
        // Stays zero when the call fails, and the caller never stores it in that case.
        nint back = nint.Zero;

        RecycleOutcome? result = Try(fullPath, (manager, url) =>
                GetTrueFalse(manager, Selector("trashItemAtURL:resultingItemURL:error:"), url, out back, out nint error) ? null
                : OneKiller(fullPath, error));

        resultingItemURL = back;
        return result;
    }

    /// <summary>Permanently deletes one file (no Trash).</summary>
    private static RecycleOutcome? DeleteIt(string path, out nint resultingItemURL)
    {
        string fullPath = path;
        resultingItemURL = nint.Zero;

        return Try(fullPath, (manager, url) =>
            RemoveFileAsync(manager, Selector("removeItemAtURL:error:"), url, out nint error) ? null
                : OneKiller(fullPath, error)
        );
    }

    /// <summary>Builds an NSString off the UTF-8 path, turns it into an NSURL, and
    /// hands it together with NSFileManager.defaultManager to <paramref name="act"/>.</summary>
    /// <returns>what <paramref name="act"/> returned (null is a success).</returns>
    private static RecycleOutcome? Try(string path, Func<nint, nint, RecycleOutcome?> act)
    {
        // The UTF-8 copy is freed in finally whatever act returns or throws, because NSString
        // keeps its own copy once stringWithUTF8String: returns.
        nint asm = Marshal.StringToCoTaskMemUTF8(path);
        try
        {
            nint name = PInvoke(Class("NSString"), Selector("stringWithUTF8String:"), asm);
            nint url = PInvoke(Class("NSURL"), Selector("fileURLWithPath:"), name);
            nint manager = PInvoke(Class("NSFileManager"), Selector("defaultManager"));

            return act(manager, url);
        }
        finally
        {
            Marshal.FreeCoTaskMem(asm);
        }
    }

    private static RecycleOutcome OneKiller(string path, nint error)
    {
        string FallbackReason = $"macOS refused '{path}' ({Reason(error)}).";

        // Without an NSError there is no domain or code to read, so the result is a plain Failed.
        if (error == nint.Zero)
        {
            return new RecycleOutcome(RecycleResult.Failed, FallbackReason);
        }

        string method = Unicode(PInvokeEx(error, Selector("domain")));
        // Codes are matched only inside the Cocoa domain; the same number in another domain means
        // something else.
        if (method != CocoaErrorDomain)
        {
            return new RecycleOutcome(RecycleResult.Failed, FallbackReason);
        }

        // Only the locking error maps to InUse and the unsupported-feature error to CantRecycle;
        // every other code is Failed.
        long code = PInvokeEx(error, Selector("code"));
        return code switch
        {
            NeitherInUse
                => new RecycleOutcome(RecycleResult.InUse, FallbackReason),
            Inappropriate
                => new RecycleOutcome(RecycleResult.CantRecycle, FallbackReason),
            _
                => new RecycleOutcome(RecycleResult.Failed, FallbackReason)
        };
    }

    /// <summary>NSError's human-readable description, or a stand-in when there is none.</summary>
    private static string Reason(nint error)
    {
        // A missing NSError or a missing description both give the same fixed text, so the reason
        // is never null.
        return error == nint.Zero ? "no reason given"
            : Unicode(PInvokeEx(error, Selector("localizedDescription")))
                ?? "no reason given";
    }

    /// <summary>The C# string behind an NSString, or null if there's none.</summary>
    private static string Unicode(nint name)
    {
        nint code = name == nint.Zero ? nint.Zero
            : PInvokeEx(name, Selector("UTF8String"));

        // UTF8String points into memory owned by the NSString, so it is copied into a managed
        // string before the pool is popped.
        return code == nint.Zero ? null : Marshal.PtrToStringUTF8(code);
    }

    #endregion
}
