/*
 * Patches a FixtureRecord or unpatches a fixture by id, both asynchronously.
 */
using System;
using System.Threading.Tasks;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Services
{
    public interface IFixturePatcher
    {
        Task UnpatchAsync(Guid fixtureId);
        Task PatchAsync(FixtureRecord record);
    }
}
