/*
 * Exception type with no fields of its own, offering an empty constructor, a message constructor
 * and a message-with-inner-exception constructor.
 */
namespace RALBENOR.Output.Exceptions;

[Serializable]
public class CannotOpenSerialPortException : Exception
{
    public CannotOpenSerialPortException()
    {
    }

    public CannotOpenSerialPortException(string message) : base(message)
    {
    }

    public CannotOpenSerialPortException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>
    /// Deserialization constructor that runtime serialization uses when the Serializable attribute
    /// is applied.
    /// </summary>
    protected CannotOpenSerialPortException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
}
