namespace RALBENOR.GDTF;

/// <summary>
/// Exception thrown when a GDTF file cannot be parsed.
/// </summary>
public sealed class GdtfParseException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GdtfParseException"/> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public GdtfParseException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GdtfParseException"/> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public GdtfParseException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
