/*
 * Copies text to the clipboard asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils;

public interface IPlatformInteropProvider
{
    Task CopyToClipboardAsync(string text, CancellationToken cancellationToken);
}
