/*
 * Runs an automatic backup check on a timer: after a first delay and then at a fixed period, each
 * tick calls RequestCheck, which starts RunAsync without awaiting it. RunAsync asks the policy to
 * create a backup if one is due and hands the outcome, or a Failed result built from any
 * exception, to the completion callback. A single disposed flag is shared by the tick path, the
 * result path and Dispose, so no new run starts and no result is reported once the scheduler is
 * disposed.
 */
using Roost.Data.Services;

namespace NoteRoost.Services;

internal sealed class AutomaticBackupScheduler : IDisposable
{
    /// <summary>
    /// Defaults give a first check 3 minutes after construction and then one every 15 minutes; the
    /// constructor's optional arguments replace either value.
    /// </summary>
    internal static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(3);
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private readonly AutomaticBackupPolicy _policy;
    private readonly Func<bool> _enabled;
    private readonly Action<AutomaticBackupResult> _completed;
    private readonly IAutomaticBackupSchedule _timer;
    /// <summary>
    /// 0 while live and 1 after Dispose, read with Volatile and set once with Interlocked so timer
    /// threads see the change.
    /// </summary>
    private int _disposed;

    internal AutomaticBackupScheduler(
        AutomaticBackupPolicy policy,
        Func<bool> enabled,
        Action<AutomaticBackupResult> completed,
        TimeSpan? firstDelay = null,
        TimeSpan? interval = null,
        Func<Action, TimeSpan, TimeSpan, IAutomaticBackupSchedule>? scheduleFactory = null)
    {
        _policy = policy;
        _enabled = enabled;
        _completed = completed;
        var due = firstDelay ?? FirstDelay;
        var repeat = interval ?? Interval;
        // A supplied factory replaces the timer; otherwise a thread-pool timer calls RequestCheck
        // after the first delay and then once per interval.
        _timer = (scheduleFactory ?? ((tick, after, period) => new TimerSchedule(tick, after, period)))(
            () => RequestCheck(), due, repeat);
    }

    internal void RequestCheck()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // The returned task is discarded, so the tick returns at once and nothing here stops a
        // second run from starting while an earlier one is still pending.
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            // The enabled delegate is evaluated on each run, so a changed setting applies from the
            // next tick without rebuilding the scheduler.
            var result = await _policy.TryCreateIfDueAsync(_enabled()).ConfigureAwait(false);
            // A run that finishes after Dispose has its result dropped rather than reported.
            if (Volatile.Read(ref _disposed) == 0)
                _completed(result);
        }
        catch (Exception ex)
        {
            // Any exception from the policy becomes a Failed result carrying the exception
            // message, so the caller of RunAsync never sees it thrown.
            if (Volatile.Read(ref _disposed) == 0)
                _completed(new AutomaticBackupResult(AutomaticBackupOutcome.Failed, Message: ex.Message));
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _timer.Dispose();
    }

    private sealed class TimerSchedule(Action tick, TimeSpan first, TimeSpan period) : IAutomaticBackupSchedule
    {
        private readonly System.Threading.Timer _timer = new(_ => tick(), null, first, period);

        public void Dispose() => _timer.Dispose();
    }
}
