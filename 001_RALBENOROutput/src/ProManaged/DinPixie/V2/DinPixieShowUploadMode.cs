namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>How much of the show needed sending - what the unit already had decides it</summary>
public enum DinPixieShowUploadMode
{
  /// <summary>Not decided yet</summary>
  None,
  /// <summary>The unit is empty, or what it holds is not wanted - write all of it</summary>
  Full,
  /// <summary>The unit holds wanted material but the same length - only the differing runs were sent</summary>
  Delta,
  /// <summary>The unit already holds the wanted image - the write was skipped, only the verification went through</summary>
  VerifyOnly,
  /// <summary>Everything is already in its place - nothing needed sending at all</summary>
  Unchanged
}
