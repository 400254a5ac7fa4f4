using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// The ReactiveUI Command attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
[GeneratedCode("ReactiveUI.SourceGenerators.ReactiveCommandGenerator", "2.6.0.0")]
internal sealed class ReactiveCommandAttribute : Attribute
{
    /// <summary>
    /// Gets or sets the name of the property (Defaults to the method name minus Async and suffixed by Command).
    /// </summary>
    /// <value>The name of the property.</value>
    public string? CanExecute { get; init; }

    /// <summary>
    /// Gets or sets the output scheduler.
    /// </summary>
    /// <value>The output scheduler.</value>
    public string? OutputScheduler { get; init; }

    /// <summary>
    /// Gets or sets the access modifier for the generated property.
    /// </summary>
    /// <value>The access modifier.</value>
    public PropertyAccessModifier AccessModifier { get; init; }
}
