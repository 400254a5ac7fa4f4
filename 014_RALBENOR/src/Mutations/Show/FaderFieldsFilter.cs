/*
 * Narrows a fader field set to the attribute kinds a predicate keeps, and FlushFader.Only uses it
 * to split or drop a flush.
 */
using RALBENOR.Data.Models;
using System;

namespace RALBENOR.Mutations.Show;

internal static class FaderFieldsFilter
{
    public static FaderFields Keep(FaderFields fields, AttributeKey? key, Func<AttributeKey, bool> keeps)
    {
        if (key is not { } scoped)
        {
            // Without a key, the fields are kept or dropped together, judged by the Unitemized
            // key.
            return keeps(AttributeKey.Unitemized) ? fields : FaderFields.None;
        }

        return FaderFieldsExtensions.OnlyKinds(
            fields,
            scoped.Kind,
            kind => keeps(new AttributeKey(scoped.FixtureId, kind)));
    }
}
