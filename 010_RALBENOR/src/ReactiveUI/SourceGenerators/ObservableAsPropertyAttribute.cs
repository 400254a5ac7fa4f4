using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// The ReactiveUI AsObservableProperty attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
[GeneratedCode("ReactiveUI.SourceGenerators.ObservableAsPropertyGenerator", "2.6.0.0")]
internal sealed class ObservableAsPropertyAttribute : Attribute
{
    /// <summary>
    /// Gets or sets the name of the property (Defaults to the method name minus Async).
    /// </summary>
    /// <value>The name of the property.</value>
    public string? PropertyName { get; init; }

    /// <summary>
    /// Gets or sets a value indicating whether the property has a backing field or is based on a prop.
    /// </summary>
    /// <value><c>true</c> if [read only]; otherwise, <c>false</c>.</value>
    public bool ReadOnly { get; init; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether to use protected access.
    /// </summary>
    /// <value><c>true</c> if [use protected]; otherwise, <c>false</c>.</value>
    public bool UseProtected { get; init; }

    /// <summary>
    /// Gets or sets the initial value for the property.
    /// </summary>
    /// <value>The initial value.</value>
    public string? InitialValue { get; init; }
}
