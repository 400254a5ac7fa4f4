/*
 * Exception carrying a message and an optional inner exception, with a constructor that restores
 * it from serialized data.
 */
namespace RALBENOR.Exceptions;

[SerializableAttribute]
public class FootswitchActionNotFoundException : Exception
{
    public FootswitchActionNotFoundException(string message) : base(message)
    {
    }
    public FootswitchActionNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>
    /// Rebuilds the exception from stored fields during deserialization.
    /// </summary>
    protected FootswitchActionNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    {
    }
}
