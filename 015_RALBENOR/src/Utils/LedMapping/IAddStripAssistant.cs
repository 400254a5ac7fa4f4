/*
 * Adds an LED strip from a strip dialog's settings and answers DMX channel queries. These cover
 * the channels used by existing fixtures (overall or from a start address), the free channels in a
 * universe, the universes with room, and the first free address. The last two queries default to
 * needing three channels.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Dialogs;

namespace RALBENOR.Utils.LedMapping;

public interface IAddStripAssistant
{
	Task AddStripAsync(ILedStripDialogViewModel addStripDialogViewModel, CancellationToken cancellationToken);
	uint GetTotalUsedChannelsByExistingFixtures(uint startAddress);
	uint GetTotalUsedChannelsByExistingFixtures();
	uint GetAvailableChannelsInUniverse(int universeNumber);
	IEnumerable<int> GetUniversesWithAvailableSpace(uint minChannels = 3);
	uint FindFirstAvailableDmxAddressFromAllFixtures(uint minChannels = 3);
}
