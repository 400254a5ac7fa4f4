namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>What stood on the other end at first contact</summary>
public enum DinPixieUnitKind
{
  /// <summary>A DIN Pixie v2 application</summary>
  V2Application,
  /// <summary>The V1 application</summary>
  V1Application,
  /// <summary>A V2 bootloader</summary>
  LegacyBootloader,
  /// <summary>No expected reply recognised</summary>
  NotResponding
}
