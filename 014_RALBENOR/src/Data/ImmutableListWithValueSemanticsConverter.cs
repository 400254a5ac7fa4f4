/*
 * Converts the value-semantics list to and from a plain JSON array. Reading deserializes a List<T>
 * and treats JSON null as empty. Writing casts to IEnumerable<T>, so the generic Serialize writes
 * an array instead of re-entering this converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALBENOR.Data;

public sealed class ImmutableListWithValueSemanticsConverter<T> : JsonConverter<ImmutableListWithValueSemantics<T>>
{
    public override ImmutableListWithValueSemantics<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var items = JsonSerializer.Deserialize<List<T>>(ref reader, options) ?? new List<T>();
        return new ImmutableListWithValueSemantics<T>(items);
    }

    public override void Write(Utf8JsonWriter writer, ImmutableListWithValueSemantics<T> value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, (IEnumerable<T>)value, options);
    }
}
