/*
 * ReadbackTicket wraps a 64-bit id for a pending readback and compares, hashes and prints by that
 * id alone. SharedPreviewTexture is an immutable bundle of a texture handle, its size, format and
 * memory size, and the native image and semaphore handles with their type strings.
 */
namespace RALBENOR.Rendering.Rhi;

using RALBENOR.Data;

/// <summary>Returned from <see cref="IRhi.ReadbackBufferAsync"/>; pass back to <see cref="IRhi.CollectReadbackResult"/> after <see cref="IRhi.Submit"/>.</summary>
public readonly struct ReadbackTicket : IEquatable<ReadbackTicket>
{
    /// <summary>
    /// Internal, so only code in this assembly can create tickets.
    /// </summary>
    internal ReadbackTicket(ulong id)
    {
        Id = id;
    }

    public ulong Id { get; }
    /// <summary>
    /// A default ticket has Id 0 and is therefore invalid.
    /// </summary>
    public bool IsValid => Id > 0;

    public bool Equals(ReadbackTicket other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is ReadbackTicket other && Equals(other);
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => $"ReadbackTicket({Id})";
    public static bool operator ==(ReadbackTicket a, ReadbackTicket b) => a.Equals(b);
    public static bool operator !=(ReadbackTicket a, ReadbackTicket b) => !a.Equals(b);
}

public readonly struct SharedPreviewTexture
{
    public TextureHandle Handle    { get; init; }
    public int           Width     { get; init; }
    public int           Height    { get; init; }
    public nint          NativeImageHandle { get; init; }
    public string?       ImageHandleType   { get; init; }
    public SharedPreviewSyncKind SyncKind  { get; init; }
    public TextureFormat Format { get; init; }
    public ulong         MemorySize { get; init; }
    public nint          RenderFinishedSemaphoreHandle { get; init; }
    public nint          CompositorDoneSemaphoreHandle { get; init; }
    public string?       SemaphoreHandleType          { get; init; }
    /// <summary>
    /// Validity follows only the texture handle; the native image and semaphore handles are not
    /// checked.
    /// </summary>
    public bool          IsValid => Handle.IsValid;
}
