/*
 * One layout row holding its fixtures as an untyped read-only list.
 */
using System.Collections.Generic;

namespace RALBENOR.Data.Services;

public interface IFixtureRowViewModel
{
    IReadOnlyList<object> Fixtures { get; }
}
