namespace RALBENOR.Data;

/// <summary>
/// Marks a state type that is immutable: it changes only through init-only members and with-copies. No generator runs here; the type carries the members it needs.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property, Inherited = false)]
public sealed class GenerateImmutableAttribute : Attribute
{
}
