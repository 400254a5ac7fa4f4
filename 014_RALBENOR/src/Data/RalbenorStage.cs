namespace RALBENOR.Data;

/// <summary>
/// The update channel (release stage) the program follows. Older spellings are aliases.
/// </summary>
public enum RalbenorStage
{
    Stable,
    Preview,
    Dev,
    Customer = Stable,
    Development = Dev,
    development = Dev,
}
