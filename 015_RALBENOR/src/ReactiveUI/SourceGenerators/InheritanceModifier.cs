namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Specifies the inheritance modifier for generated properties.
/// </summary>
internal enum InheritanceModifier
{
    /// <summary>
    /// No inheritance modifier - normal property.
    /// </summary>
    None = 0,

    /// <summary>
    /// Virtual property - can be overridden in derived classes.
    /// </summary>
    Virtual = 1,

    /// <summary>
    /// Override property - overrides a virtual property in a base class.
    /// </summary>
    Override = 2,

    /// <summary>
    /// New property - hides a property in a base class with the same name.
    /// </summary>
    New = 3
}
