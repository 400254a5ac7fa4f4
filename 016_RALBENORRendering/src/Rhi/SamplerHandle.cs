using System.Runtime.InteropServices;

namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Represents a handle to a <see cref="SamplerDesc"/> created by a renderer backend.
/// The wrapped value is opaque to backend-agnostic rendering code.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct SamplerHandle : IEquatable<SamplerHandle>
{
    /// <summary>
    /// Gets the internal ID value of this handle.
    /// </summary>
    public ulong Id { get; }

    /// <summary>
    /// Creates a new sampler handle with the specified ID.
    /// </summary>
    /// <param name="id">The internal ID value.</param>
    internal SamplerHandle(ulong id)
    {
        // The id is taken unchecked. Zero gives an invalid handle equal to default(SamplerHandle),
        // which marks "no sampler". The internal constructor keeps id creation inside this
        // assembly. Equality and hashing use Id only, so handles with equal ids are
        // interchangeable keys. Any nonzero id counts as valid.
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
    public bool Equals(SamplerHandle other) => Id == other.Id;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is SamplerHandle other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => Id.GetHashCode();

    /// <inheritdoc />
    public override string ToString() => $"SamplerHandle({Id})";

    /// <summary>
    /// Determines whether two SamplerHandle values are equal.
    /// </summary>
    public static bool operator ==(SamplerHandle a, SamplerHandle b) => a.Equals(b);

    /// <summary>
    /// Determines whether two SamplerHandle values are not equal.
    /// </summary>
    public static bool operator !=(SamplerHandle a, SamplerHandle b) => !a.Equals(b);
}
