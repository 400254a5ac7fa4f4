using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// The ReactiveUI auto IReactiveObject.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
[GeneratedCode("ReactiveUI.SourceGenerators.ReactiveObjectGenerator", "2.6.0.0")]
internal sealed class IReactiveObjectAttribute : Attribute
{
}
