namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Specifies the access modifier for backing fields and related members.
/// </summary>
internal enum AccessModifier
{
    /// <summary>
    /// Public access - accessible from anywhere.
    /// </summary>
    Public = 0,

    /// <summary>
    /// Protected access - accessible within the class and derived classes.
    /// </summary>
    Protected = 1,

    /// <summary>
    /// Internal access - accessible within the same assembly.
    /// </summary>
    Internal = 2,

    /// <summary>
    /// Private access - accessible only within the declaring type.
    /// </summary>
    Private = 3,

    /// <summary>
    /// Internal protected access - accessible within the same assembly or derived classes, regardless of assembly.
    /// </summary>
    InternalProtected = 4,

    /// <summary>
    /// Private protected access - accessible within the declaring class and derived classes, but only from within the same assembly.
    /// </summary>
    PrivateProtected = 5,

    /// <summary>
    /// Init accessor.
    /// </summary>
    Init = 6
}
