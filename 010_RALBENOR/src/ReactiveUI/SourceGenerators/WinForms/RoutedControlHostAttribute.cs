using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators.WinForms;

/// <summary>
/// The routed control host attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
[GeneratedCode("ReactiveUI.SourceGenerators.RoutedControlHostGenerator", "2.6.0.0")]
internal sealed class RoutedControlHostAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RoutedControlHostAttribute"/> class.
    /// </summary>
    /// <param name="baseType">Type of the base.</param>
    public RoutedControlHostAttribute(string baseType)
    {
    }
}
