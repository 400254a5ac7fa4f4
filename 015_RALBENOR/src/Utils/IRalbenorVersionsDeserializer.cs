/*
 * Parses a serialized string into a sequence of RalbenorVersionDescription entries.
 */
using System.Collections.Generic;
using RALBENOR.Models;

namespace RALBENOR.Utils;

public interface IRalbenorVersionsDeserializer
{
    IEnumerable<RalbenorVersionDescription> GetRalbenorVersions(string serialized);
}
