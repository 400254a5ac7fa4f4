namespace RALBENOR.Utils.Interfaces;

/// <summary>Repairs a loaded show (fixtures, groups, faders) before the program uses it.</summary>
public interface IShowStateSanitizer
{
    RALBENOR.Data.Fixtures.Show SanitizeShow(RALBENOR.Data.Fixtures.Show show);
}
