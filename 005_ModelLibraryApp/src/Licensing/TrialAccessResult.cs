/*
 * Carries whether trial access is granted, a message to show, and an optional expiry time.
 */
namespace ModelLibrary.App.Licensing;

/// <summary>
/// Outcome of enforcing the trial.
/// </summary>
internal sealed record TrialAccessResult(bool IsAllowed, string Message, DateTimeOffset? ExpiresAtUtc = null)
{
    /// <summary>
    /// Rounds any part of a day up and never goes below zero: 1.2 days left gives 2, while a past
    /// or missing expiry gives 0.
    /// </summary>
    internal int DaysRemaining(DateTimeOffset now)
        => ExpiresAtUtc is { } expiresAtUtc
            ? Math.Max(0, (int)Math.Ceiling((expiresAtUtc - now).TotalDays))
            : 0;
}
