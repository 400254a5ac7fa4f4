namespace RALBENOR.Data;

/// <summary>
/// Marks a state record whose equality compares every member by value (its collections element by element). The records spell that equality out themselves; the mark names the intent.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property, Inherited = false)]
public sealed class RecordAutoEqualityComparerAttribute : Attribute
{
}
