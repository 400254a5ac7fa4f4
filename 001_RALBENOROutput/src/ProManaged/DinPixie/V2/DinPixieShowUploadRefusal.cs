namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>A show the local program would play but a device will not</summary>
public enum DinPixieShowUploadRefusal
{
  /// <summary>
  /// None is the default value, meaning the show was not refused.
  /// </summary>
  None,
  FormatNotPlayed
}
