namespace AceResultsUploader.Core.Retry;

public static class BackoffCalculator
{
    // Backoff schedule: 5s, 15s, 1m, 5m, 30m, then 1h+ forever for transient
    // errors. Permanent errors stop after 10 attempts.
    private static readonly TimeSpan[] Steps =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(30)
    ];

    private static readonly TimeSpan SteadyState = TimeSpan.FromHours(1);

    public const int MaxAutomaticAttemptsForPermanentErrors = 10;

    /// <summary>
    /// Returns the delay before the (<paramref name="attemptsAlreadyMade"/>+1)-th
    /// attempt. attemptsAlreadyMade = 0 → delay before second attempt = 5s.
    /// </summary>
    public static TimeSpan DelayFor(int attemptsAlreadyMade)
    {
        // Negative counts are clamped, so they get the first 5s step instead of an index error.
        if (attemptsAlreadyMade < 0) attemptsAlreadyMade = 0;
        // Counts of 5 and above all map to the one-hour steady state, and the delay never grows
        // past it.
        return attemptsAlreadyMade < Steps.Length
            ? Steps[attemptsAlreadyMade]
            : SteadyState;
    }

    public static DateTimeOffset NextAttemptAt(int attemptsAlreadyMade, DateTimeOffset now)
        => now + DelayFor(attemptsAlreadyMade);
}
