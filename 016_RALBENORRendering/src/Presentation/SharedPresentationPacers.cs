using Avalonia.Controls;

namespace RALBENOR.Rendering.Presentation;

/// <summary>
/// Hands every window the one pacer of the machine (DwmFlush or sleep), started on first use.
/// </summary>
public sealed class SharedPresentationPacers : IPresentationPacers
{
    private readonly IPresentationPacer _pacer;

    public SharedPresentationPacers(IPresentationPacer pacer)
    {
        _pacer = pacer ?? throw new ArgumentNullException(nameof(pacer));
    }

    public IPresentationPacer For(TopLevel topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        if (!_pacer.IsRunning)
            _pacer.Start();
        return _pacer;
    }
}
