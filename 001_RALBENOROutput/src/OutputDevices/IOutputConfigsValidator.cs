/*
 * Checks a set of output configs and returns a single pass or fail result.
 */
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices;

public interface IOutputConfigsValidator
{
  bool Validate(IEnumerable<OutputConfig> configs);
}
