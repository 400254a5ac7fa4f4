namespace RALBENOR.Data.Enums;

/// <summary>
/// The licence tier the program runs in. A run without licence is a Free-tier run.
/// </summary>
public enum LicenseTier
{
    None,
    Free,
    Full,
    Pelladex,
}
