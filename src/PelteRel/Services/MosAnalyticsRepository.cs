/*
 * Queries a GraphQL analytics endpoint for one chair's usage rows over a date range and folds them
 * into totals split by leg posture. The constructor builds a single HTTP client whose default
 * headers carry the API key and local IANA time zone, and every query reuses it until Dispose.
 * GetAggregatedUsageAsync builds the query text from the escaped serial and the dates, sends it,
 * and passes any rows to Aggregate. GraphQL errors are only logged, while missing data or an
 * exception yields null instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.SystemTextJson;
using PelteRel.Models;

namespace PelteRel.Services;

/// <summary>
/// Fetches and aggregates per-sit analytics from the MOS GraphQL endpoint.
/// </summary>
internal sealed class MosAnalyticsRepository : IAnalyticsRepository, IDisposable
{
    /// <summary>
    /// Used only when the PELTEREL_ANALYTICS_URL environment variable is unset.
    /// </summary>
    private const string Endpoint = "https://analytics.example/api/graphql";
    private const string ApiKey = "YOUR_API_KEY";

    private readonly GraphQLHttpClient _client;

    public MosAnalyticsRepository()
    {
        var http = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All });
        http.DefaultRequestHeaders.Add("API-KEY", ApiKey);
        // The zone is computed once here, so a later change of the machine's zone does not reach
        // this header.
        http.DefaultRequestHeaders.Add("Time-Zone", GetLocalIanaTimeZone());

        var serialiserOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        _client = new GraphQLHttpClient(
            new GraphQLHttpClientOptions { EndPoint = new Uri(Environment.GetEnvironmentVariable("PELTEREL_ANALYTICS_URL") ?? Endpoint) },
            new SystemTextJsonSerializer(serialiserOptions),
            http);
    }

    public async Task<UsageAggregation?> GetAggregatedUsageAsync(
        string chairSerial,
        DateOnly fromInclusive,
        DateOnly toExclusive,
        CancellationToken ct = default)
    {
        // Escaping first keeps a quote in the serial from ending the GraphQL string literal it is
        // interpolated into.
        var serial = EscapeGraphQLString(chairSerial);
        // In this $$ raw string single braces are literal GraphQL braces and only double-braced
        // holes are interpolated; note that toExclusive goes into eventTimeTo under an argument
        // named from.
        var query = $$"""
            {
              chairUsageByLegPositionAndChair {
                chair { name(like: "{{serial}}") }
                leftLegPos { name }
                rightLegPos { name }
                count
                stateDuration
                eventTimeFrom(from: "{{fromInclusive:yyyy-MM-dd}}")
                eventTimeTo(from: "{{toExclusive:yyyy-MM-dd}}")
              }
            }
            """;

        try
        {
            var response = await _client.SendQueryAsync<ChairUsageQueryResponse>(new GraphQLRequest { Query = query }, ct);

            // Errors do not stop processing, so any data returned alongside them is still
            // aggregated.
            if (response.Errors is { Length: > 0 } errors)
            {
                foreach (var error in errors)
                {
                    System.Diagnostics.Debug.WriteLine($"GraphQL error: {error.Message}");
                }
            }

            if (response.Data is null)
            {
                return null;
            }

            var rows = response.Data.ChairUsageByLegPositionAndChair;
            // A null rows array gives null, while an empty array gives an aggregation of all
            // zeros.
            return rows is null ? null : Aggregate(rows);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Analytics query failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Escapes a value for use inside a quoted GraphQL string literal.</summary>
    private static string EscapeGraphQLString(string? value)
    {
        // Backslashes are doubled before quotes are escaped, otherwise the backslashes added for
        // quotes would be doubled too; a"b becomes a\"b, and null becomes empty.
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static UsageAggregation Aggregate(ChairUsageEntry[] rows)
    {
        var totalCount = 0;
        var totalSeconds = 0.0;

        var upCount = 0; var upSeconds = 0.0;
        var downCount = 0; var downSeconds = 0.0;
        var otherCount = 0; var otherSeconds = 0.0;

        foreach (var row in rows)
        {
            totalCount += row.Count;
            totalSeconds += row.StateDuration;

            var left = row.LeftLegPos?.Name;
            var right = row.RightLegPos?.Name;
            // Only rows with both legs Up or both Down are counted as such. A mixed or unnamed
            // row, say Up/Down with Count 3 and duration 120, adds 3 and 120 to other, so the
            // three buckets always sum to the totals.
            if (left == "Up" && right == "Up")
            {
                upCount += row.Count;
                upSeconds += row.StateDuration;
            }
            else if (left == "Down" && right == "Down")
            {
                downCount += row.Count;
                downSeconds += row.StateDuration;
            }
            else
            {
                otherCount += row.Count;
                otherSeconds += row.StateDuration;
            }
        }

        return new UsageAggregation(
            totalCount,
            totalSeconds,
            new PostureBreakdown(upCount, upSeconds, downCount, downSeconds, otherCount, otherSeconds));
    }

    /// <summary>Returns the local time zone as an IANA identifier (e.g. Australia/Sydney), falling back to UTC.</summary>
    private static string GetLocalIanaTimeZone()
    {
        try
        {
            // Territory "001" selects the default IANA zone mapped to the Windows id; any failure
            // falls back to "UTC".
            return TimeZoneConverter.TZConvert.WindowsToIana(TimeZoneInfo.Local.Id, "001");
        }
        catch
        {
            return "UTC";
        }
    }

    public void Dispose() => _client.Dispose();

    // ---- Wire types ----------------------------------------------------------------

    private sealed class ChairUsageQueryResponse
    {
        /// <summary>
        /// Matched to the query's chairUsageByLegPositionAndChair field through the camel-case,
        /// case-insensitive serializer options.
        /// </summary>
        public ChairUsageEntry[]? ChairUsageByLegPositionAndChair { get; set; }
    }

    private sealed class ChairUsageEntry
    {
        public ChairRef? Chair { get; set; }
        public LegPos? LeftLegPos { get; set; }
        public LegPos? RightLegPos { get; set; }
        public int Count { get; set; }
        public double StateDuration { get; set; }
    }

    private sealed class ChairRef
    {
        public string? Name { get; set; }
    }

    private sealed class LegPos
    {
        public string? Name { get; set; }
    }
}
