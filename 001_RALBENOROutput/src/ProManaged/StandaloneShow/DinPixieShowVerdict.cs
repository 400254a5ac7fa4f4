namespace RALBENOR.Output.ProManaged.StandaloneShow;

/// <summary>How an image's own structure hung together</summary>
public enum DinPixieShowVerdict
{
  /// <summary>
  /// Reports the first structural fault found.
  /// </summary>
  Ok,
  Truncated,
  BadHeaderCrc,
  BadVersion,
  NoScenes,
  BadRecordSize,
  BadOutputConfig,
  TooLong,
  BadSceneCrc
}
