/*
 * Fetches one chair's aggregated usage over a date range whose end date is excluded.
 */
using PelteRel.Models;

namespace PelteRel.Services;

internal interface IAnalyticsRepository
{
    Task<UsageAggregation?> GetAggregatedUsageAsync(
        string chairSerial,
        DateOnly fromInclusive,
        DateOnly toExclusive,
        CancellationToken ct = default);
}
