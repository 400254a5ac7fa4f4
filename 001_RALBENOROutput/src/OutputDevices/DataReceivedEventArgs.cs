/*
 * Carries the port name and the buffer holding its received bytes.
 */
namespace RALBENOR.Output.OutputDevices;

public record DataReceivedEventArgs(string SourcePort, IMessageBuffer InputBuffer);
