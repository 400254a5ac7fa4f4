namespace RALBENOR.Data;

/// <summary>
/// Marks a state type whose values can be merged member by member (used on LED-mapping position descriptions). No generator runs here.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property, Inherited = false)]
public sealed class MergeableAttribute : Attribute
{
}
