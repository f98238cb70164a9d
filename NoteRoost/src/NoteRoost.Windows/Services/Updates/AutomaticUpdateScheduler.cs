/*
 * Drives AutomaticUpdatePolicy from a timer: after a first delay and then at a fixed period, each
 * tick starts a run without awaiting it and reports the result, or a CheckFailed result built from
 * any exception, to the completion callback. A disposed flag shared by the tick path, the result
 * path and Dispose stops new runs and drops late results after disposal.
 */
using System.Threading;

namespace NoteRoost.Services;

internal sealed class AutomaticUpdateScheduler : IDisposable
{
    /// <summary>
    /// Ticks come 5 minutes after construction and then hourly; the policy itself enforces the
    /// 24-hour spacing, so most ticks end as NotDue.
    /// </summary>
    internal static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private readonly AutomaticUpdatePolicy _policy;
    private readonly Action<AutomaticUpdateResult> _completed;
    private readonly IAutomaticUpdateSchedule _timer;
    private int _disposed;

    internal AutomaticUpdateScheduler(
        AutomaticUpdatePolicy policy,
        Action<AutomaticUpdateResult> completed,
        TimeSpan? firstDelay = null,
        TimeSpan? interval = null,
        Func<Action, TimeSpan, TimeSpan, IAutomaticUpdateSchedule>? scheduleFactory = null)
    {
        _policy = policy;
        _completed = completed;
        var due = firstDelay ?? FirstDelay;
        var repeat = interval ?? Interval;
        _timer = (scheduleFactory ?? ((tick, delay, period) => new TimerSchedule(tick, delay, period)))(
            () => RequestCheck(), due, repeat);
    }

    internal void RequestCheck()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            var result = await _policy.TryRunIfDueAsync().ConfigureAwait(false);
            // Comparing with 0 and swapping 0 for 0 reads the flag atomically without changing it;
            // results that arrive after Dispose are dropped.
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) == 0)
                _completed(result);
        }
        catch (Exception ex)
        {
            // An exception from the policy is reported as CheckFailed carrying its message instead
            // of being thrown on the discarded task.
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) == 0)
                _completed(new AutomaticUpdateResult(
                    AutomaticUpdateOutcome.CheckFailed,
                    Message: ex.Message));
        }
    }

    public void Dispose()
    {
        // Only the first call disposes the timer; later calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _timer.Dispose();
    }

    private sealed class TimerSchedule(Action tick, TimeSpan first, TimeSpan period)
        : IAutomaticUpdateSchedule
    {
        private readonly System.Threading.Timer _timer = new(_ => tick(), null, first, period);

        public void Dispose() => _timer.Dispose();
    }
}
