/*
 * Plain exception type that adds no state of its own; each constructor only forwards its arguments
 * to the Exception base.
 */
namespace RALBENOR.Output.Exceptions;

[Serializable]
public class BootTimeoutException : Exception
{
    public BootTimeoutException()
    {
    }

    public BootTimeoutException(string message) : base(message)
    {
    }

    public BootTimeoutException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>
    /// Rebuilds the exception from serialized data, to go with the Serializable attribute.
    /// </summary>
    protected BootTimeoutException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
}
