using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// The ReactiveUI auto props.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
[GeneratedCode("ReactiveUI.SourceGenerators.ReactiveGenerator", "2.6.0.0")]
internal sealed class ReactiveAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ReactiveAttribute"/> class.
    /// </summary>
    /// <param name="alsoNotify">Names of properties to also notify.</param>
    public ReactiveAttribute(params string[] alsoNotify) => AlsoNotify = alsoNotify;

    /// <summary>
    /// Gets the names of properties to also notify.
    /// </summary>
    /// <value>The names of properties to also notify.</value>
    public string[] AlsoNotify { get; }

    /// <summary>
    /// Gets or sets the access modifier of the field.
    /// </summary>
    /// <value>The set modifier.</value>
    public AccessModifier SetModifier { get; init; }

    /// <summary>
    /// Gets or sets the access modifier of the field.
    /// </summary>
    /// <value>The set modifier.</value>
    public InheritanceModifier Inheritance { get; init; }

    /// <summary>
    /// Gets or sets a value indicating whether to use required with the property.
    /// </summary>
    /// <value>A value indicating whether to use required with the property.</value>
    public bool UseRequired { get; init; }
}
