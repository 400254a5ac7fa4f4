namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// The result of a <see cref="DinPixieShowTransfer"/>:
/// the transfer attempt's outcome plus the read-back of what actually
/// reached the controller.
/// </summary>
public sealed record DinPixieShowTransferResult(DinPixieShowResult Transfer, DinPixieShowReadResult Read);
