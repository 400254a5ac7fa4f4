namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>How a backup's name was decided</summary>
public enum DinPixieBackupKind
{
  /// <summary>Made automatically - taken before an update or a change</summary>
  Auto,
  /// <summary>Made by the user - taken on demand</summary>
  Named
}
