using RALBENOR.Data.Models.Patch;

namespace RALBENOR.Utils.Interfaces;

/// <summary>Looks up the user's own (custom, version 2) fixtures by id.</summary>
public interface ICustomFixtureV2Lookup
{
    CustomFixtureV2? GetFixtureV2ById(Guid id);
}
