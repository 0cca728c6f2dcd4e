namespace PelteRel.Models;

/// <summary>
/// One row per fired rule — unlike <c>postureChanged</c>, every rule firing (TMS, manual,
/// scheduled) counts as a move. Posture breakdown uses <c>durationSeconds</c> as "time
/// spent in that posture", which is an approximation for button presses (the backend's
/// <c>durationSeconds</c> for a button click is typically the configured
/// <c>overrideDuration</c>, not measured actual override length — good enough for a
/// usage-summary surface).
/// </summary>
internal sealed record UsageAggregation(
    int TotalMoves,
    double TotalDurationSeconds,
    PostureBreakdown Postures);

/// <summary>
/// Per-posture move counts and the time-in-posture those moves spent there.
/// </summary>
internal sealed record PostureBreakdown(
    int SitMoves,
    double SitDurationSeconds,
    int StandMoves,
    double StandDurationSeconds,
    int FlamingoMoves,
    double FlamingoDurationSeconds);

/// <summary>
/// Overview/"what is this number of?" filter — maps to the <c>TimeRange.duration</c>
/// enum passed to <c>analyticsUsage(range:)</c>. XAML enums must be non-nested — the
/// XAML type-info generator (same quirk as <c>ChairConnectionState</c>) only looks at
/// <c>t.DeclaringType</c>, so nested enums produce corrupt type-info.
/// </summary>
internal enum AnalyticsTimeRange
{
    /// <summary>Today's usage only.</summary>
    Today,
    /// <summary>
    /// Like every member, this maps to a case of the backend's TimeRange.duration enum passed to
    /// analyticsUsage(range:).
    /// </summary>
    SevenDays,
    /// <summary>
    /// A new member must have a matching backend case. Underlying values follow declaration order,
    /// so inserting one renumbers those after it.
    /// </summary>
    ThirtyDays,
    /// <summary>Named <c>Year</c> rather than the backend's legacy <c>.all</c> case, which
    /// is just a 365-day range — avoids presenting it as "all-time" when it isn't.</summary>
    Year,
}
