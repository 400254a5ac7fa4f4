using System.Runtime.InteropServices;

namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Represents a handle to a GPU texture resource.
/// This is an opaque handle used by the graphics backend to reference texture resources.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct TextureHandle : IEquatable<TextureHandle>
{
    /// <summary>
    /// Gets the internal ID value of this handle.
    /// </summary>
    public ulong Id { get; }

    /// <summary>
    /// Creates a new texture handle with the specified ID.
    /// </summary>
    /// <param name="id">The internal ID value.</param>
    internal TextureHandle(ulong id)
    {
        // The id is stored as given, with no check. Zero yields a handle whose IsValid is false,
        // and default(TextureHandle) has the same zero id, so an unset attachment such as
        // ResolveTarget or DepthStencil reads as "no texture". The constructor is internal, so
        // only this assembly can mint nonzero ids. Equality, hashing and ToString all depend on Id
        // alone, so two handles built from the same id are interchangeable as dictionary keys. A
        // handle never changes after construction because the struct is readonly. Any id greater
        // than zero counts as valid, including ulong.MaxValue.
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
    public bool Equals(TextureHandle other) => Id == other.Id;

    /// <summary>
    /// Determines whether the specified object is equal to this instance.
    /// </summary>
    /// <param name="obj">The object to compare with this instance.</param>
    /// <returns>true if the object is a TextureHandle with the same ID; otherwise, false.</returns>
    public override bool Equals(object? obj) => obj is TextureHandle other && Equals(other);

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
    public override int GetHashCode() => Id.GetHashCode();

    /// <summary>
    /// Returns a string representation of this handle.
    /// </summary>
    /// <returns>A string that represents this handle.</returns>
    public override string ToString() => $"TextureHandle({Id})";

    /// <summary>
    /// Determines whether two TextureHandle values are equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are equal; otherwise, false.</returns>
    public static bool operator ==(TextureHandle a, TextureHandle b) => a.Equals(b);

    /// <summary>
    /// Determines whether two TextureHandle values are not equal.
    /// </summary>
    /// <param name="a">The first handle to compare.</param>
    /// <param name="b">The second handle to compare.</param>
    /// <returns>true if the handles are not equal; otherwise, false.</returns>
    public static bool operator !=(TextureHandle a, TextureHandle b) => !a.Equals(b);
}
