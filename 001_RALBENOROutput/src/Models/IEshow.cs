/*
 * Exposes a show's frames, its parameters and an optional end time.
 */
using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.Output.Models;

public interface IEshow
{
  IEnumerable<StandaloneShowFrame> Frames { get; }
  IEshowParameters Parameters { get; }

  DateTimeOffset? EndUtc { get; }
}
