using System.Runtime.InteropServices;

namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Represents a handle to a GPU fence (synchronization primitive).
/// This is an opaque handle used by the graphics backend to reference fence resources.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct FenceHandle : IEquatable<FenceHandle>
{
    /// <summary>
    /// Gets the internal ID value of this handle.
    /// </summary>
    public ulong Id { get; }

    /// <summary>
    /// Creates a new fence handle with the specified ID.
    /// </summary>
    /// <param name="id">The internal ID value.</param>
    internal FenceHandle(ulong id)
    {
        // The id is kept as given, with no validation. A zero id gives an invalid handle equal to
        // default(FenceHandle), so zero means "no fence". The constructor is internal, so nonzero
        // ids can only be created within this assembly. Equality and hashing depend on Id only, so
        // fences built from the same id compare equal and share a key in hashed collections.
        // Because the struct is readonly, the id can't be modified once set. IsValid is true for
        // every nonzero value, up to ulong.MaxValue.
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
    public bool Equals(FenceHandle other) => Id == other.Id;

    /// <summary>
    /// Determines whether the specified object is equal to this instance.
    /// </summary>
    /// <param name="obj">The object to compare with this instance.</param>
    /// <returns>true if the object is a FenceHandle with the same ID; otherwise, false.</returns>
    public override bool Equals(object? obj) => obj is FenceHandle other && Equals(other);

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
    public override int GetHashCode() => Id.GetHashCode();

    /// <summary>
    /// Returns a string representation of this handle.
    /// </summary>
    /// <returns>A string that represents this handle.</returns>
    public override string ToString() => $"FenceHandle({Id})";

    /// <summary>
    /// Determines whether two FenceHandle values are equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are equal; otherwise, false.</returns>
    public static bool operator ==(FenceHandle a, FenceHandle b) => a.Equals(b);

    /// <summary>
    /// Determines whether two FenceHandle values are not equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are not equal; otherwise, false.</returns>
    public static bool operator !=(FenceHandle a, FenceHandle b) => !a.Equals(b);
}
