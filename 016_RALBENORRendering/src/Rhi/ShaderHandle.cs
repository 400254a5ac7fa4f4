using System.Runtime.InteropServices;

namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Represents a handle to a GPU shader resource.
/// This is an opaque handle used by the graphics backend to reference shader resources.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct ShaderHandle : IEquatable<ShaderHandle>
{
    /// <summary>
    /// Gets the internal ID value of this handle.
    /// </summary>
    public ulong Id { get; }

    /// <summary>
    /// Creates a new shader handle with the specified ID.
    /// </summary>
    /// <param name="id">The internal ID value.</param>
    internal ShaderHandle(ulong id)
    {
        // The id is accepted without checks. A zero id produces an invalid handle identical to
        // default(ShaderHandle), so zero is reserved to mean "no shader". The constructor is
        // internal, so only this assembly creates handles with real ids. Equality and hashing rely
        // solely on Id, so handles holding the same id compare equal and collide as keys. Because
        // the struct is readonly, the id stays fixed for the life of each copy. IsValid is true
        // for any value above zero, and that includes ulong.MaxValue.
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
    public bool Equals(ShaderHandle other) => Id == other.Id;

    /// <summary>
    /// Determines whether the specified object is equal to this instance.
    /// </summary>
    /// <param name="obj">The object to compare with this instance.</param>
    /// <returns>true if the object is a ShaderHandle with the same ID; otherwise, false.</returns>
    public override bool Equals(object? obj) => obj is ShaderHandle other && Equals(other);

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
    public override int GetHashCode() => Id.GetHashCode();

    /// <summary>
    /// Returns a string representation of this handle.
    /// </summary>
    /// <returns>A string that represents this handle.</returns>
    public override string ToString() => $"ShaderHandle({Id})";

    /// <summary>
    /// Determines whether two ShaderHandle values are equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are equal; otherwise, false.</returns>
    public static bool operator ==(ShaderHandle a, ShaderHandle b) => a.Equals(b);

    /// <summary>
    /// Determines whether two ShaderHandle values are not equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are not equal; otherwise, false.</returns>
    public static bool operator !=(ShaderHandle a, ShaderHandle b) => !a.Equals(b);
}
