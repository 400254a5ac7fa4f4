namespace RALBENOR.Output.ProManaged;

/// <summary>Polls a device condition until it clears.</summary>
public static class TaskPolling
{
    /// <summary>
    /// Checks <paramref name="condition"/> every <paramref name="interval"/> for as long as it
    /// holds. Throws <see cref="TimeoutException"/> (naming <paramref name="owner"/>) when it still
    /// holds after <paramref name="timeout"/>.
    /// </summary>
    public static async Task WhileAsync(Func<CancellationToken, Task<bool>> condition, TimeSpan timeout, TimeSpan interval, string owner, CancellationToken cancellationToken)
    {
        var started = DateTime.UtcNow;
        while (await condition(cancellationToken).ConfigureAwait(false))
        {
            if (DateTime.UtcNow - started >= timeout)
                throw new TimeoutException($"{owner}: still busy after {timeout.TotalSeconds:0.#} s.");
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
        }
    }
}
