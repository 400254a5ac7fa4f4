namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>The fate of an operation on the unit</summary>
public enum DinPixieOperationOutcome
{
  /// <summary>The operation was carried out</summary>
  Succeeded,
  /// <summary>The unit refused or a step could not be carried out</summary>
  Failed,
  /// <summary>The link was gone before the outcome was known</summary>
  Unknown
}
