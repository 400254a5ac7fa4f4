using System.Runtime.InteropServices;

namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Represents a handle to a GPU compute pipeline state object.
/// This is an opaque handle used by the graphics backend to reference compute pipeline resources.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct ComputePipelineHandle : IEquatable<ComputePipelineHandle>
{
    /// <summary>
    /// Gets the internal ID value of this handle.
    /// </summary>
    public ulong Id { get; }

    /// <summary>
    /// Creates a new compute pipeline handle with the specified ID.
    /// </summary>
    /// <param name="id">The internal ID value.</param>
    internal ComputePipelineHandle(ulong id)
    {
        // The id is assigned without any check. Zero yields IsValid false, the same as
        // default(ComputePipelineHandle), so zero is reserved for "no compute pipeline". Only this
        // assembly can call the internal constructor and hand out real ids. Equals, ==, != and
        // GetHashCode all compare Id alone, so two handles with the same id are equal and collide
        // as dictionary keys. The readonly struct guarantees each copy keeps its id unchanged. Any
        // id above zero, up to ulong.MaxValue, counts as valid.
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
    public bool Equals(ComputePipelineHandle other) => Id == other.Id;

    /// <summary>
    /// Determines whether the specified object is equal to this instance.
    /// </summary>
    /// <param name="obj">The object to compare with this instance.</param>
    /// <returns>true if the object is a ComputePipelineHandle with the same ID; otherwise, false.</returns>
    public override bool Equals(object? obj) => obj is ComputePipelineHandle other && Equals(other);

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
    public override int GetHashCode() => Id.GetHashCode();

    /// <summary>
    /// Returns a string representation of this handle.
    /// </summary>
    /// <returns>A string that represents this handle.</returns>
    public override string ToString() => $"ComputePipelineHandle({Id})";

    /// <summary>
    /// Determines whether two ComputePipelineHandle values are equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are equal; otherwise, false.</returns>
    public static bool operator ==(ComputePipelineHandle a, ComputePipelineHandle b) => a.Equals(b);

    /// <summary>
    /// Determines whether two ComputePipelineHandle values are not equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are not equal; otherwise, false.</returns>
    public static bool operator !=(ComputePipelineHandle a, ComputePipelineHandle b) => !a.Equals(b);
}
