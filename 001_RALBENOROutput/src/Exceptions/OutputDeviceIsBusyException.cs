/*
 * Exception type with no state of its own; its constructors hand the message and inner exception
 * straight to Exception.
 */
namespace RALBENOR.Output.Exceptions;

[Serializable]
public class OutputDeviceIsBusyException : Exception
{
    public OutputDeviceIsBusyException()
    {
    }

    public OutputDeviceIsBusyException(string message) : base(message)
    {
    }

    public OutputDeviceIsBusyException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>
    /// Protected, so only serialization and derived classes can call it; the class is left
    /// unsealed.
    /// </summary>
    protected OutputDeviceIsBusyException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
}
