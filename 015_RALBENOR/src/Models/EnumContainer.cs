/*
 * Holds an enum value in a mutable container whose text form is the enum's own ToString.
 */
namespace RALBENOR.Models;

public class EnumContainer<T> where T : Enum
{
    public T EnumValue { get; set; }

    public EnumContainer(T value) => EnumValue = value;

    public override string ToString() => EnumValue.ToString();
}
