/*
 * Exception whose single constructor requires both a message and an inner exception.
 */
namespace RALBENOR.Output.Exceptions;

public sealed class CannotWriteFirmwarePageException(string message, Exception innerException)
    : Exception(message, innerException);
