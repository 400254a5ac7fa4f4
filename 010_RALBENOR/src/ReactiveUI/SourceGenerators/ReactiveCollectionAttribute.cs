using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// The ReactiveUI auto collections.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
[GeneratedCode("ReactiveUI.SourceGenerators.ReactiveGenerator", "2.6.0.0")]
internal sealed class ReactiveCollectionAttribute : Attribute
{
}
