/*
 * Exception with only a parameterless constructor, so it carries Exception's default message.
 */
namespace RALBENOR.Output.Exceptions;

public sealed class InvalidFirmwareSizeException : Exception;
