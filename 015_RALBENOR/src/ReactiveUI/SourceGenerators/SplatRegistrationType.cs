namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Specifies the type of Splat service registration.
/// </summary>
internal enum SplatRegistrationType
{
    /// <summary>
    /// No registration.
    /// </summary>
    None = 0,

    /// <summary>
    /// Register as a lazy singleton.
    /// </summary>
    LazySingleton = 1,

    /// <summary>
    /// Register as a constant instance.
    /// </summary>
    Constant = 2,

    /// <summary>
    /// Register as per-request (transient).
    /// </summary>
    PerRequest = 3
}
