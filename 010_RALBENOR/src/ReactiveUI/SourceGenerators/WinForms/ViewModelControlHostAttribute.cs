using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators.WinForms;

/// <summary>
/// The view model control host attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
[GeneratedCode("ReactiveUI.SourceGenerators.ViewModelControlHostGenerator", "2.6.0.0")]
internal sealed class ViewModelControlHostAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ViewModelControlHostAttribute"/> class.
    /// </summary>
    /// <param name="baseType">Type of the base.</param>
    public ViewModelControlHostAttribute(string baseType)
    {
    }
}
