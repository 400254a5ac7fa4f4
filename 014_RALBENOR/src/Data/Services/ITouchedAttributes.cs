/*
 * Reports which attribute families each fixture has touched, clears those marks, and signals every
 * change through one stream.
 */
using RALBENOR.Data.Fixtures;
using System.Reactive;

namespace RALBENOR.Data.Services;

public interface ITouchedAttributes
{
    IReadOnlySet<AttributeCategory> FamiliesOn(Guid fixtureId);

    // fixtureIds null = every fixture
    void Clear(IReadOnlyCollection<Guid>? fixtureIds = null);

    IObservable<Unit> Changed { get; }
}
