namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Behavior of an accessor for an inheritance modifier.
/// </summary>
internal enum AccessModifier
{
    /// <summary>
    /// The modifier is public.
    /// </summary>
    Public,

    /// <summary>
    /// The modifier is protected.
    /// </summary>
    Protected,

    /// <summary>
    /// The modifier is internal.
    /// </summary>
    Internal,

    /// <summary>
    /// The modifier is private.
    /// </summary>
    Private,

    /// <summary>
    /// The modifier is internal protected.
    /// </summary>
    InternalProtected,

    /// <summary>
    /// The modifier is private protected.
    /// </summary>
    PrivateProtected,

    /// <summary>
    /// The modifier is init.
    /// </summary>
    Init,
}

/// <summary>
/// Defines inheritance modifiers for properties.
/// </summary>
internal enum InheritanceModifier
{
    /// <summary>
    /// No modifier.
    /// </summary>
    None,

    /// <summary>
    /// The modifier is virtual.
    /// </summary>
    Virtual,

    /// <summary>
    /// The modifier is override.
    /// </summary>
    Override,

    /// <summary>
    /// The modifier is new.
    /// </summary>
    New,
}

/// <summary>
/// The behavior configuration for a property access modifier.
/// </summary>
internal enum PropertyAccessModifier
{
    /// <summary>
    /// The modifier is public.
    /// </summary>
    Public,

    /// <summary>
    /// The modifier is protected.
    /// </summary>
    Protected,

    /// <summary>
    /// The modifier is internal.
    /// </summary>
    Internal,

    /// <summary>
    /// The modifier is private.
    /// </summary>
    Private,

    /// <summary>
    /// The modifier is internal protected.
    /// </summary>
    InternalProtected,

    /// <summary>
    /// The modifier is private protected.
    /// </summary>
    PrivateProtected,
}

/// <summary>
/// Defines the types of registration for a splat dependency.
/// </summary>
internal enum SplatRegistrationType
{
    /// <summary>
    /// No registration information available.
    /// </summary>
    None,

    /// <summary>
    /// A lazy singleton registration.
    /// </summary>
    LazySingleton,

    /// <summary>
    /// A constant registration.
    /// </summary>
    Constant,

    /// <summary>
    /// A per-request registration.
    /// </summary>
    PerRequest,
}
