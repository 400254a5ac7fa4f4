using System.Runtime.InteropServices;

/// <summary>
/// Zero-initialized native memory buffer.
/// Provides span access to native memory from managed code.
/// </summary>
internal sealed class NativeBuffer : IDisposable {
    private unsafe byte* _ptr;
    private readonly int _byteSize;

    /// <summary>
    /// Byte size of the allocated memory block.
    /// </summary>
    public int Length => _byteSize;

    /// <summary>
    /// Creates a new native memory buffer.
    /// </summary>
    /// <param name="byteSize">Size of the buffer in bytes.</param>
    public unsafe NativeBuffer(int byteSize) {
        // Zero and negative sizes are rejected, so a live buffer always has at least one byte.
        if (byteSize <= 0) {
            throw new ArgumentOutOfRangeException(nameof(byteSize), byteSize, "Buffer size must be positive");
        }

        // The memory starts zeroed, so new content reads as zeros before any write.
        _ptr = (byte*)NativeMemory.AllocZeroed((nuint)byteSize);
        _byteSize = byteSize;

        // Inform GC about memory pressure
        GC.AddMemoryPressure(byteSize);
    }

    /// <summary>
    /// Gets a Span&lt;byte&gt; over the native memory.
    /// </summary>
    public unsafe Span<byte> Span {
        get {
            // A null pointer means the buffer has been disposed.
            if ((nuint)_ptr == 0) {
                throw new ObjectDisposedException(nameof(NativeBuffer));
            }

            return new Span<byte>(_ptr, _byteSize);
        }
    }

    /// <summary>
    /// Finalizer as backup (should not rely on this).
    /// </summary>
    unsafe ~NativeBuffer() {
        if ((nuint)_ptr != 0) {
            NativeMemory.Free(_ptr);
        }
    }

    /// <summary>
    /// Releases the native memory.
    /// </summary>
    public unsafe void Dispose() {
        if ((nuint)_ptr == 0) {
            return;
        }

        NativeMemory.Free(_ptr);
        // Clearing the pointer makes Dispose idempotent and makes Span throw afterwards.
        _ptr = (byte*)0;

        // Inform GC about released memory
        GC.RemoveMemoryPressure(_byteSize);

        // The memory is already freed, so running the finalizer would free it a second time.
        GC.SuppressFinalize(this);
    }
}
