namespace NoteRoost.Services;

/// <summary>A pending save that failed; the save stays pending and is retried by the next flush.</summary>
public sealed class SaveFailedEventArgs(string key, Exception exception) : EventArgs
{
    public string Key { get; } = key;
    public Exception Exception { get; } = exception;
}

/// <summary>
/// Coalesces saves per key: each <see cref="Schedule"/> replaces the key's pending save and restarts its delay,
/// so a burst of edits gives one save. Saves of one key never overlap. Failures raise <see cref="SaveFailed"/>
/// instead of throwing and keep the save pending until it succeeds, is replaced or is discarded.
/// </summary>
public sealed class DebouncedSaveCoordinator : IAsyncDisposable
{
    public static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(750);

    private readonly TimeSpan _delay;
    private readonly object _sync = new();
    /// <summary>
    /// Entries are cleared but never removed, so each key keeps one Gate for the coordinator's
    /// lifetime.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _disposal = new();
    private bool _disposed;

    public DebouncedSaveCoordinator(TimeSpan? delay = null)
    {
        _delay = delay ?? DefaultDelay;
    }

    public event EventHandler<SaveFailedEventArgs>? SaveFailed;

    /// <summary>Replaces the pending save for <paramref name="key"/> and runs it after the delay.</summary>
    public void Schedule(string key, Func<CancellationToken, Task> save)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(save);
        lock (_sync)
        {
            // Checked under the lock, so once DisposeAsync has set _disposed no new save can be
            // scheduled.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_entries.TryGetValue(key, out var entry))
                _entries[key] = entry = new Entry(key);

            entry.Pending = save;
            // Disposing the previous timer is what restarts the delay on every Schedule.
            entry.Timer?.Dispose();
            // One-shot timer: the period is infinite, so it fires once after the delay. The
            // callback discards the task, and RunQuietlyAsync absorbs its expected exceptions.
            entry.Timer = new Timer(_ => _ = RunQuietlyAsync(entry), null, _delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Runs the key's pending save now, after any save of that key already running.</summary>
    public Task FlushAsync(string key)
    {
        Entry? entry;
        lock (_sync)
            _entries.TryGetValue(key, out entry);
        // A key that was never scheduled completes at once.
        return entry is null ? Task.CompletedTask : RunAsync(entry, CancellationToken.None);
    }

    /// <summary>Runs every pending save now (including failed ones, which are retried).</summary>
    public Task FlushAllAsync(CancellationToken cancellationToken = default)
    {
        Entry[] entries;
        lock (_sync)
            entries = _entries.Values.ToArray();
        return Task.WhenAll(entries.Select(entry => RunAsync(entry, cancellationToken)));
    }

    /// <summary>Drops the key's pending save (a save already running finishes).</summary>
    public void Discard(string key)
    {
        lock (_sync)
        {
            if (_entries.TryGetValue(key, out var entry))
                entry.Clear();
        }
    }

    /// <summary>Flushes what is pending, then stops accepting saves.</summary>
    public async ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
        }

        // _disposed was set first, so Schedule throws while this flush runs instead of adding
        // saves nobody would flush.
        await FlushAllAsync(CancellationToken.None).ConfigureAwait(false);
        lock (_sync)
        {
            foreach (var entry in _entries.Values)
                entry.Clear();
        }

        // Cancelled only after the flush, so timer runs still waiting on a gate stop instead of
        // running afterwards.
        _disposal.Cancel();
        _disposal.Dispose();
    }

    private async Task RunQuietlyAsync(Entry entry)
    {
        try
        {
            await RunAsync(entry, _disposal.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Disposed while waiting; DisposeAsync flushed the save.
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task RunAsync(Entry entry, CancellationToken cancellationToken)
    {
        // The gate keeps saves of one key from overlapping, and a flush waits here for a save
        // already running.
        await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Func<CancellationToken, Task>? save;
            lock (_sync)
            {
                save = entry.Pending;
                // Taking the save and stopping its timer together means a timer and a flush can't
                // both run the same save.
                entry.Clear();
            }

            if (save is null)
                return;

            try
            {
                await save(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                lock (_sync)
                    entry.Pending ??= save;
                // Raised while the key's gate is still held, so a handler that awaits a flush of
                // the same key waits on itself.
                SaveFailed?.Invoke(this, new SaveFailedEventArgs(entry.Key, exception));
            }
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    private sealed class Entry(string key)
    {
        public string Key { get; } = key;
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public Func<CancellationToken, Task>? Pending { get; set; }
        public Timer? Timer { get; set; }

        public void Clear()
        {
            Pending = null;
            Timer?.Dispose();
            Timer = null;
        }
    }
}
