using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// The ReactiveUI auto props.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
[GeneratedCode("ReactiveUI.SourceGenerators.ReactiveGenerator", "2.6.0.0")]
internal sealed class BindableDerivedListAttribute : Attribute
{
}
