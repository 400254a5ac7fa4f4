namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Pairs a DinPixie operation with the target it applies to
/// </summary>
/// <param name="Operation"></param>
/// <param name="Target"></param>
internal readonly record struct DinPixieOperationTarget(DinPixieOperation Operation, DinPixieTarget Target);
