using System;

namespace RALBENOR.Output.Transport.Platform;

/// <summary>Which directions of the pipe an operation applies to</summary>
[Flags]
public enum UsbHostDirections
{
    /// <summary>
    /// Flags values, so Both covers both directions.
    /// </summary>
    Out = 1,
    In = 2,
    Both = Out | In
}

/// <summary>The completion of a read - on success the bytes read, which are only valid inside the callback</summary>
public delegate void UsbHostReadDone(UsbHostStatus status, ReadOnlySpan<byte> received);

/// <summary>
/// One open USB interface, as the platform sees it
/// </summary>
public interface IUsbHostLink
{
    /// <summary>Claims the interface the id names and makes it usable - the terminated callback fires once, when that interface is removed</summary>
    void Open(ulong interfaceEntryId, Action terminated);

    /// <summary>Writes the bytes, reporting a status and the count written</summary>
    void Write(ReadOnlySpan<byte> data, Action<UsbHostStatus, int> done);

    /// <summary>A read of up to the capacity, which may return fewer</summary>
    void Read(int capacity, UsbHostReadDone done);

    /// <summary>Aborts any operation in the named directions</summary>
    void Abort(UsbHostDirections directions);

    /// <summary>Issues a reset of the bulk pipe</summary>
    void Reset();

    /// <summary>Releases the interface, the closed callback firing once it is done</summary>
    void Close(Action closed);
}
