namespace NoteRoost.Services;

/// <summary>Which tier the local installation is in right now.</summary>
public enum LicenseMode
{
    /// <summary>Before the start-trial confirmation.</summary>
    Free = 0,
    /// <summary>The 14-day Pro trial window is running.</summary>
    Trial = 1,
    /// <summary>The installation is licensed for Pro.</summary>
    Pro = 2,
    /// <summary>The trial ended without converting.</summary>
    Expired = 3,
    /// <summary>
    /// No license state presented yet: the home view's initial mode, so its first refresh always presents.
    /// It grants no entitlement.
    /// </summary>
    NativeReadOnlyUnlicensed = 4
}

/// <summary>
/// A pure description of the current licensing state: which mode is active, when the trial started (if
/// any), and when that state was last evaluated. Passed around as a value so the policy function stays
/// trivially unit-testable — there is no I/O or ambient state in here.
/// </summary>
public sealed record LicenseState(
    LicenseMode Mode,
    DateTimeOffset? TrialStartedUtc = null,
    DateTimeOffset? EvaluatedAtUtc = null)
{
    /// <summary>The permissive fallback used before the real state can be established (app shell init).</summary>
    public static LicenseState Default { get; } = new(LicenseMode.Pro);

    /// <summary>Whether <paramref name="entitlement"/> is currently granted.</summary>
    public bool HasEntitlement(LicenseEntitlement entitlement) => entitlement switch
    {
        LicenseEntitlement.TextSizing or LicenseEntitlement.ContextFollowing =>
            Mode is LicenseMode.Trial or LicenseMode.Pro,
        _ => false
    };

    /// <summary>Human-readable mode name, for the Settings panel (and anywhere else that needs one).</summary>
    public string DisplayName => Mode switch
    {
        LicenseMode.Free => "Free",
        LicenseMode.Trial => "Trial",
        LicenseMode.Pro => "Pro",
        LicenseMode.Expired => "Expired",
        _ => "Free"
    };

    /// <summary>Whether a trial has ever been started on this installation (even if it has since ended).</summary>
    public bool HasEverStartedTrial => TrialStartedUtc.HasValue;

    /// <summary>
    /// Remaining trial days, rounded up to whole days for display and never below 0. Null when no trial
    /// is running.
    /// </summary>
    public int? TrialDaysRemaining
    {
        get
        {
            // The result is null outside Trial, and in Trial whenever either time is missing.
            if (Mode != LicenseMode.Trial || TrialStartedUtc is not { } started ||
                EvaluatedAtUtc is not { } evaluated)
            {
                return null;
            }
            // For example, a trial started on day 0 at 12:00 and evaluated on day 3 at 18:00 has
            // 10.75 days left.
            TimeSpan remaining = started + TrialPolicy.Duration - evaluated;
            // The ceiling rounds partial days up, so 10.75 shows as 11 and 0.2 shows as 1 on the
            // last day. After the end the ceiling gives 0 or less, and Max keeps the result at 0.
            return Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
        }
    }
}

/// <summary>The constants and tiny pure policy functions for the 14-day Pro trial.</summary>
public static class TrialPolicy
{
    /// <summary>Full-feature length of the trial.</summary>
    public static readonly TimeSpan Duration = TimeSpan.FromDays(14);

    /// <summary>
    /// The trial mode for <paramref name="record"/>: a missing record or a never-started trial resolves
    /// to <c>Free</c>, a trial inside its 14-day window to <c>Trial</c>, and an ended one to
    /// <c>Expired</c>. Pure — no clock or disk access here, so it is directly unit-testable.
    /// </summary>
    public static LicenseMode ComputeMode(
        LicenseRecord? record,
        DateTimeOffset now) => record?.TrialStartedUtc is { } started
            ? (now < started + Duration ? LicenseMode.Trial : LicenseMode.Expired)
            : LicenseMode.Free;
}

/// <summary>
/// Pure monotonic-watermark helpers for trusted-clock enforcement: the elapsed watermark never regresses,
/// system time can only ever move it forward, and a checkpoint is due once <see cref="CheckpointInterval"/>
/// has elapsed since the last one that actually reached disk.
/// Pure functions only — no clock or disk access here, so all of this is directly unit-testable.
/// </summary>
public static class TrustedClock
{
    /// <summary>How often the watermark checkpoint is due to be written.</summary>
    public static readonly TimeSpan CheckpointInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The starting watermark for a new app session: the newest of the persisted watermark, the system
    /// clock, and (optionally) already-persisted license activity. Because the starting point is the
    /// newest
    /// known time, it can never be &lt; the persisted watermark even if the clock has gone backwards across
    /// restarts — a backwards set simply does not move the system anchor back.
    /// </summary>
    public static DateTimeOffset EstablishSessionStart(
        DateTimeOffset? persistedWatermark,
        DateTimeOffset systemNow,
        DateTimeOffset? additionalFloor = null)
    {
        // With no persisted watermark, MinValue lets the floor or the system clock decide.
        DateTimeOffset start = persistedWatermark ?? DateTimeOffset.MinValue;
        // For example, with a watermark of 10:00, a floor of 10:05 and a system clock set back to
        // 09:50, the session starts at 10:05.
        if (additionalFloor is { } floor && floor > start)
        {
            start = floor;
        }

        // A system clock ahead of every persisted value is taken as is, so 11:00 wins over 10:05.
        return systemNow > start ? systemNow : start;
    }

    /// <summary>
    /// The session-start anchor plus elapsed monotonic time, but never behind the system clock (a forward
    /// jump pulls the candidate forward for that session only).
    /// </summary>
    public static DateTimeOffset ComputeCandidate(
        DateTimeOffset sessionStart,
        TimeSpan monotonicElapsed,
        DateTimeOffset systemNow)
    {
        // For example, a start of 10:05 plus 30 minutes of monotonic time gives 10:35. A system
        // clock reading 11:00 makes the candidate 11:00, while a clock set back to 09:00 leaves it
        // at 10:35.
        DateTimeOffset byMonotonic = sessionStart + monotonicElapsed;
        return systemNow > byMonotonic ? systemNow : byMonotonic;
    }

    /// <summary>
    /// The persisted watermark may only ever advance: the larger of the current value and
    /// <paramref name="candidate"/>.
    /// </summary>
    public static DateTimeOffset AdvanceWatermark(DateTimeOffset currentWatermark, DateTimeOffset candidate) =>
        candidate > currentWatermark ? candidate : currentWatermark;

    /// <summary>
    /// Whether enough watermark time has passed since the last checkpoint that actually reached disk to
    /// warrant another write. Meaningful only with a monotonically non-decreasing
    /// <paramref name="currentWatermark"/>.
    /// </summary>
    public static bool IsCheckpointDue(
        DateTimeOffset? lastPersistedWatermark,
        DateTimeOffset currentWatermark,
        TimeSpan interval) =>
        lastPersistedWatermark is { } previous
            ? currentWatermark - previous >= interval
            : true;
}
