using System.Runtime.InteropServices;

namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Represents a handle to a GPU buffer resource.
/// This is an opaque handle used by the graphics backend to reference buffer resources.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct BufferHandle : IEquatable<BufferHandle>
{
    /// <summary>
    /// Gets the internal ID value of this handle.
    /// </summary>
    public ulong Id { get; }

    /// <summary>
    /// Creates a new buffer handle with the specified ID.
    /// </summary>
    /// <param name="id">The internal ID value.</param>
    internal BufferHandle(ulong id)
    {
        // The id is kept as passed, with no validation. Zero gives IsValid false, and that matches
        // default(BufferHandle), so an unassigned field means "no buffer". Only code in this
        // assembly can call this internal constructor and hand out nonzero ids. Equals, == and
        // GetHashCode compare Id only, so equal ids are equal keys in a dictionary or set. The
        // readonly struct can't be changed after creation, so a copy always holds the same id.
        // Every nonzero value, up to ulong.MaxValue, reports itself as valid.
        Id = id;
    }

    /// <summary>
    /// Gets a value indicating whether this handle is valid (non-zero).
    /// </summary>
    public bool IsValid => Id > 0;

    /// <summary>
    /// Determines whether the specified handle is equal to this instance.
    /// </summary>
    /// <param name="other">The handle to compare with this instance.</param>
    /// <returns>true if the handles are equal; otherwise, false.</returns>
    public bool Equals(BufferHandle other) => Id == other.Id;

    /// <summary>
    /// Determines whether the specified object is equal to this instance.
    /// </summary>
    /// <param name="obj">The object to compare with this instance.</param>
    /// <returns>true if the object is a BufferHandle with the same ID; otherwise, false.</returns>
    public override bool Equals(object? obj) => obj is BufferHandle other && Equals(other);

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
    public override int GetHashCode() => Id.GetHashCode();

    /// <summary>
    /// Returns a string representation of this handle.
    /// </summary>
    /// <returns>A string that represents this handle.</returns>
    public override string ToString() => $"BufferHandle({Id})";

    /// <summary>
    /// Determines whether two BufferHandle values are equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are equal; otherwise, false.</returns>
    public static bool operator ==(BufferHandle a, BufferHandle b) => a.Equals(b);

    /// <summary>
    /// Determines whether two BufferHandle values are not equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are not equal; otherwise, false.</returns>
    public static bool operator !=(BufferHandle a, BufferHandle b) => !a.Equals(b);
}
