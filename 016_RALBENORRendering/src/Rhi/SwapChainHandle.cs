using System.Runtime.InteropServices;

namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Represents a handle to a GPU swap chain resource.
/// This is an opaque handle used by the graphics backend to reference swap chain resources.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct SwapChainHandle : IEquatable<SwapChainHandle>
{
    /// <summary>
    /// Gets the internal ID value of this handle.
    /// </summary>
    public ulong Id { get; }

    /// <summary>
    /// Creates a new swap chain handle with the specified ID.
    /// </summary>
    /// <param name="id">The internal ID value.</param>
    internal SwapChainHandle(ulong id)
    {
        // The id is stored with no check. Zero makes IsValid false and matches
        // default(SwapChainHandle), so an unset field means "no swap chain". Only this assembly
        // can reach the internal constructor and issue nonzero ids. Equality, the == and !=
        // operators and GetHashCode compare Id alone, so handles with the same id behave as one
        // key in a dictionary or set. The readonly struct keeps the id fixed after construction.
        // Every nonzero id, up to and including ulong.MaxValue, reports as valid.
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
    public bool Equals(SwapChainHandle other) => Id == other.Id;

    /// <summary>
    /// Determines whether the specified object is equal to this instance.
    /// </summary>
    /// <param name="obj">The object to compare with this instance.</param>
    /// <returns>true if the object is a SwapChainHandle with the same ID; otherwise, false.</returns>
    public override bool Equals(object? obj) => obj is SwapChainHandle other && Equals(other);

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
    public override int GetHashCode() => Id.GetHashCode();

    /// <summary>
    /// Returns a string representation of this handle.
    /// </summary>
    /// <returns>A string that represents this handle.</returns>
    public override string ToString() => $"SwapChainHandle({Id})";

    /// <summary>
    /// Determines whether two SwapChainHandle values are equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are equal; otherwise, false.</returns>
    public static bool operator ==(SwapChainHandle a, SwapChainHandle b) => a.Equals(b);

    /// <summary>
    /// Determines whether two SwapChainHandle values are not equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are not equal; otherwise, false.</returns>
    public static bool operator !=(SwapChainHandle a, SwapChainHandle b) => !a.Equals(b);
}
