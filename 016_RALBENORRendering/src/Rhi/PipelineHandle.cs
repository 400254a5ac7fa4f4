using System.Runtime.InteropServices;

namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Represents a handle to a GPU pipeline state object.
/// This is an opaque handle used by the graphics backend to reference pipeline resources.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct PipelineHandle : IEquatable<PipelineHandle>
{
    /// <summary>
    /// Gets the internal ID value of this handle.
    /// </summary>
    public ulong Id { get; }

    /// <summary>
    /// Creates a new pipeline handle with the specified ID.
    /// </summary>
    /// <param name="id">The internal ID value.</param>
    internal PipelineHandle(ulong id)
    {
        // The id is assigned without validation. Passing zero creates a handle with IsValid false,
        // the same as default(PipelineHandle), so zero stands for "no pipeline". Since the
        // constructor is internal, nonzero ids can only come from within this assembly. Equals,
        // the operators and GetHashCode look at Id alone, so two handles with one id are the same
        // key in any hashed collection. The struct is readonly, so the id can't change once set.
        // Any id from one up to ulong.MaxValue is treated as valid.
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
    public bool Equals(PipelineHandle other) => Id == other.Id;

    /// <summary>
    /// Determines whether the specified object is equal to this instance.
    /// </summary>
    /// <param name="obj">The object to compare with this instance.</param>
    /// <returns>true if the object is a PipelineHandle with the same ID; otherwise, false.</returns>
    public override bool Equals(object? obj) => obj is PipelineHandle other && Equals(other);

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
    public override int GetHashCode() => Id.GetHashCode();

    /// <summary>
    /// Returns a string representation of this handle.
    /// </summary>
    /// <returns>A string that represents this handle.</returns>
    public override string ToString() => $"PipelineHandle({Id})";

    /// <summary>
    /// Determines whether two PipelineHandle values are equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are equal; otherwise, false.</returns>
    public static bool operator ==(PipelineHandle a, PipelineHandle b) => a.Equals(b);

    /// <summary>
    /// Determines whether two PipelineHandle values are not equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are not equal; otherwise, false.</returns>
    public static bool operator !=(PipelineHandle a, PipelineHandle b) => !a.Equals(b);
}
