using System;
using Silk.NET.OpenGL;

namespace RALBENOR.Avalonia.Utils.OpenGL.Silk;

/// <summary>
/// Abstraction around a OpenGL buffer (either a VBO or an EBO).
/// Holds a reference to the GL instance, the numerical id of the buffer and the type of buffer it holds.
/// </summary>
public sealed class BufferObject<TDataType> : IDisposable where TDataType : unmanaged
{
    /// <summary>
    /// Numerical id of the buffer.
    /// </summary>
    public uint Handle { get; }

    private BufferTargetARB _bufferType;
    private GL _gl;

    /// <summary>
    /// Binds the buffer.
    /// </summary>
    public void Bind()
    {
        // The target comes from _bufferType, so vertex and element buffers share this one class.
        _gl.BindBuffer(_bufferType, Handle);
    }

    /// <summary>
    /// Disposes the BufferObject and it's handle.
    /// </summary>
    public void Dispose()
    {
        _gl!.DeleteBuffer(Handle);
    }
}
