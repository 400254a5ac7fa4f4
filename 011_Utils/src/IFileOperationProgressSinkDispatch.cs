/*
 * Bridges native calls on a file-operation progress sink to a managed IFileOperationProgressSink
 * object. Each static method takes the native dispatch pointer, finds the managed instance behind
 * it, and forwards the remaining arguments to the method of the same name minus the "2" suffix.
 * The method's result is returned as an int status code. Any exception is caught and turned into
 * an HRESULT instead of propagating. No state is kept between calls: every call resolves its
 * target again from thisPtr.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using RALBENOR.Utils.Win32;

/// <summary>
/// This attribute lets the runtime use this interface's static and default members when an object
/// implementing IDynamicInterfaceCastable is cast to it, without the object's class implementing
/// the interface itself.
/// </summary>
[DynamicInterfaceCastableImplementation]
internal interface IFileOperationProgressSinkDispatch : IFileOperationProgressSink
{
    /// <summary>
    /// With UnmanagedCallersOnly, this method can only be reached through a native function
    /// pointer, never called directly from C#. CallConvMemberFunction matches the native
    /// member-function convention, in which the interface pointer arrives first as thisPtr.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int StartOperations2(
        ComWrappers.ComInterfaceDispatch* thisPtr)
    {
        // 0 is S_OK, but both the success path and the failure path overwrite it before it is
        // returned.
        var HResult = 0;
        try
        {
            // GetInstance maps the dispatch pointer back to the managed object that ComWrappers
            // associated with it. The call's result is then cast to the int status the native
            // caller expects.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).StartOperations();
        }
        catch (Exception e)
        {
            // Exceptions must not escape an UnmanagedCallersOnly method, because an unhandled one
            // there terminates the process. The exception is therefore converted to its HRESULT,
            // so the native caller gets a failure code instead.
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int FinishOperations2(
        ComWrappers.ComInterfaceDispatch* thisPtr,
        int hrResult)
    {
        var HResult = 0;
        try
        {
            // hrResult is forwarded unchanged. This method does not inspect it, so a failing code
            // still reaches the managed handler, which decides how to react.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).FinishOperations(hrResult);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PreRenameItem2(
      ComWrappers.ComInterfaceDispatch* thisPtr,
      uint dwFlags,
      nint psiItem,
      nint pszNewName)
    {
        var HResult = 0;
        try
        {
            // psiItem and pszNewName are raw native pointers passed on without marshalling and
            // without any reference counting here. Reading them is up to the managed
            // implementation, while the caller still owns their memory.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PreRenameItem(dwFlags, psiItem, pszNewName);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PostRenameItem2(
            ComWrappers.ComInterfaceDispatch* thisPtr,
            uint dwFlags,
            nint psiItem,
            nint pszNewName,
            int hrRename,
            nint psiNewlyCreated)
    {
        var HResult = 0;
        try
        {
            // hrRename and psiNewlyCreated pass through untouched. A failing hrRename does not
            // stop this call, so the handler sees the outcome either way.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PostRenameItem(dwFlags, psiItem, pszNewName, hrRename, psiNewlyCreated);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PreMoveItem2(
            ComWrappers.ComInterfaceDispatch* thisPtr,
            uint dwFlags,
            nint psiItem,
            nint psiDestinationFolder,
            nint pszNewName)
    {
        var HResult = 0;
        try
        {
            // Arguments are forwarded positionally. This parameter list must match the native
            // slot's signature exactly, because a mismatch misreads the stack or registers instead
            // of failing with an error.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PreMoveItem(dwFlags, psiItem, psiDestinationFolder, pszNewName);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PostMoveItem2(
        ComWrappers.ComInterfaceDispatch* thisPtr,
        uint dwFlags,
        nint psiItem,
        nint psiDestinationFolder,
        nint pszNewName,
        int hrMove,
        nint psiNewlyCreated)
    {
        var HResult = 0;
        try
        {
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PostMoveItem(dwFlags, psiItem, psiDestinationFolder, pszNewName, hrMove, psiNewlyCreated);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PreCopyItem2(
            ComWrappers.ComInterfaceDispatch* thisPtr,
            uint dwFlags,
            nint psiItem,
            nint psiDestinationFolder,
            nint pszNewName)
    {
        var HResult = 0;
        try
        {
            // The copy wrappers take exactly the same parameters as the move wrappers and forward
            // them the same way.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PreCopyItem(dwFlags, psiItem, psiDestinationFolder, pszNewName);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PostCopyItem2(
            ComWrappers.ComInterfaceDispatch* thisPtr,
            uint dwFlags,
            nint psiItem,
            nint psiDestinationFolder,
            nint pszNewName,
            int hrMove,
            nint psiNewlyCreated)
    {
        var HResult = 0;
        try
        {
            // hrMove is the name used here for the copy's result, and it fills PostCopyItem's
            // result argument in the same position.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PostCopyItem(dwFlags, psiItem, psiDestinationFolder, pszNewName, hrMove, psiNewlyCreated);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PreDeleteItem2(
            ComWrappers.ComInterfaceDispatch* thisPtr,
            uint dwFlags,
            nint psiItem)
    {
        var HResult = 0;
        try
        {
            // Delete notifications carry only the flags and the item, since there is no
            // destination or new name.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PreDeleteItem(dwFlags, psiItem);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PostDeleteItem2(
            ComWrappers.ComInterfaceDispatch* thisPtr,
            uint dwFlags,
            nint psiItem,
            int hrDelete,
            nint psiNewlyCreated)
    {
        var HResult = 0;
        try
        {
            // psiNewlyCreated is forwarded as is, including when it is zero.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PostDeleteItem(dwFlags, psiItem, hrDelete, psiNewlyCreated);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PreNewItem2(
            ComWrappers.ComInterfaceDispatch* thisPtr,
            uint dwFlags,
            nint psiDestinationFolder,
            nint pszNewName)
    {
        var HResult = 0;
        try
        {
            // No source item is passed here: only the destination folder and the name pointer.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PreNewItem(dwFlags, psiDestinationFolder, pszNewName);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PostNewItem2(
        ComWrappers.ComInterfaceDispatch* thisPtr,
        uint dwFlags,
        nint psiDestinationFolder,
        nint pszNewName,
        nint pszTemplateName,
        uint dwFileAttributes,
        int hrNew,
        nint psiNewItem)
    {
        var HResult = 0;
        try
        {
            // This wrapper takes the most arguments. pszTemplateName is a raw pointer like the
            // other strings, and dwFileAttributes is a bit mask passed as a plain uint.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PostNewItem(dwFlags, psiDestinationFolder, pszNewName, pszTemplateName, dwFileAttributes, hrNew, psiNewItem);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int UpdateProgress2(
            ComWrappers.ComInterfaceDispatch* thisPtr,
            uint iWorkTotal,
            uint iWorkSoFar)
    {
        var HResult = 0;
        try
        {
            // Neither value is checked. A total of 0, or a so-far count above the total, reaches
            // the handler unchanged.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).UpdateProgress(iWorkTotal, iWorkSoFar);
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int ResetTimer2(
        ComWrappers.ComInterfaceDispatch* thisPtr
      )
    {
        var HResult = 0;
        try
        {
            // The three timer wrappers have no arguments beyond thisPtr. They differ only in which
            // managed method they call.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).ResetTimer();
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int PauseTimer2(
        ComWrappers.ComInterfaceDispatch* thisPtr
      )
    {
        var HResult = 0;
        try
        {
            // Same catch-and-convert pattern, so a throwing handler reports failure instead of
            // crashing the native caller.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).PauseTimer();
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal unsafe static int ResumeTimer2(
        ComWrappers.ComInterfaceDispatch* thisPtr
      )
    {
        var HResult = 0;
        try
        {
            // Like the wrappers above, this one returns the handler's own status when no exception
            // is thrown.
            HResult = (int)ComWrappers.ComInterfaceDispatch.GetInstance<IFileOperationProgressSink>(thisPtr).ResumeTimer();
        }
        catch (Exception e)
        {
            HResult = ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e);
        }

        return (int)HResult;
    }
}
