namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>What a save of the settings came to</summary>
public enum DinPixieV2ConfigChangeOutcome
{
  /// <summary>Saved</summary>
  Saved,
  /// <summary>There was nothing changed to ask for - nothing sent</summary>
  NoChange,
  /// <summary>The unit turned them away</summary>
  Refused,
  /// <summary>The save was not carried out</summary>
  NotSaved,
  /// <summary>The settings could not be read back afterwards</summary>
  ReadFailed,
  /// <summary>A write is occupying the unit - nothing was sent</summary>
  Unavailable
}
