using PelteRel.AnalyticsServer;
using PelteRel.Models;
using PelteRel.Services;
using Xunit;

namespace PelteRel.Tests;

/// <summary>Analytics through AnalyticsService.Instance, as AnalyticsTab drives it, against the server stand-in.</summary>
public sealed class AnalyticsTests : ChairTest
{
    private static AnalyticsService Analytics => AnalyticsService.Instance;

    /// <summary>
    /// Noon keeps the minute offsets below inside today and puts AddDays(-1) on yesterday, whenever
    /// the tests run.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today.AddHours(12);

    private static UsageEvent Event(string chair, string left, string right, DateTime time, double seconds) =>
        new(chair, left, right, time, seconds);

    /// <summary>
    /// The caller owns the returned server and disposes it, through using or, in the outage test,
    /// explicitly.
    /// </summary>
    private static AnalyticsServer.AnalyticsServer Serve(params UsageEvent[] events)
    {
        var server = new AnalyticsServer.AnalyticsServer(events, Ui.AnalyticsPort);
        server.Start();
        return server;
    }

    [Fact]
    public async Task Usage_for_the_range_with_live_moves_and_yesterday()
    {
        // Today, SN-A1 has four events of 60 + 120 + 300 + 30 = 510 seconds, two of them on
        // yesterday's date and one ten days back; the SN-OTHER event must never be counted for
        // SN-A1.
        using var server = Serve(
            Event("SN-A1", "Up", "Up", Today, 60),
            Event("SN-A1", "Up", "Up", Today.AddMinutes(5), 120),
            Event("SN-A1", "Down", "Down", Today.AddMinutes(10), 300),
            Event("SN-A1", "Up", "Down", Today.AddMinutes(15), 30),
            Event("SN-A1", "Down", "Down", Today.AddDays(-1), 40),
            Event("SN-A1", "Up", "Up", Today.AddDays(-1), 50),
            Event("SN-A1", "Up", "Up", Today.AddDays(-10), 70),
            Event("SN-OTHER", "Up", "Up", Today, 90));
        await ConnectedChair("SN-A1");

        await Ui.CallAsync(async () => { await Analytics.SetRangeAsync(AnalyticsTimeRange.Today); return true; });
        // Traced from today's events: both legs up twice for 60 + 120 = 180 s, both down once for
        // 300 s, one leg each way once for 30 s.
        Assert.Equal(new UsageAggregation(4, 510, new PostureBreakdown(2, 180, 1, 300, 1, 30)), Analytics.CurrentData);
        Assert.Equal(2, Analytics.PreviousDayTotalMoves);
        // The live count starts from today's four server-side moves and then grows with moves made
        // through the manager.
        Assert.Equal(4, Analytics.LiveTotalMoves);
        Assert.False(Analytics.IsLoading);

        Assert.True(await Ui.CallAsync(() => Ble.ToggleRightLegAsync()));
        // The live count changes asynchronously, so it is polled rather than asserted right after
        // the toggle.
        await Until(() => Analytics.LiveTotalMoves == 5, "the live move added");

        await Ui.CallAsync(async () => { await Analytics.SetRangeAsync(AnalyticsTimeRange.SevenDays); return true; });
        // Six is today's four plus yesterday's two; the ten-day-old event falls outside, and the
        // live toggle does not enter the fetched total.
        Assert.Equal(6, Analytics.CurrentData?.TotalMoves);
        // The previous-day figure is given only for the Today range.
        Assert.Null(Analytics.PreviousDayTotalMoves);
        // The range is kept on the shared singleton, so Today is restored for the tests that
        // follow.
        await Ui.CallAsync(async () => { await Analytics.SetRangeAsync(AnalyticsTimeRange.Today); return true; });
    }

    [Fact]
    public async Task Failed_polls_keep_the_data_and_a_disconnect_clears_it()
    {
        // No using here: the server is disposed partway through to turn the failed poll into a
        // failed connection.
        var server = Serve(Event("SN-A2", "Up", "Up", Today, 60));
        await ConnectedChair("SN-A2");
        await Ui.CallAsync(async () => { await Analytics.RefreshAsync(); return true; });
        var loaded = Analytics.CurrentData;
        Assert.Equal(1, loaded?.TotalMoves);

        // With Outage set, the server answers with an error; the service keeps the very same data
        // object and clears its loading flag.
        server.Outage = "The usage store is unavailable.";
        await Ui.CallAsync(async () => { await Analytics.RefreshAsync(); return true; });
        Assert.Same(loaded, Analytics.CurrentData);
        Assert.False(Analytics.IsLoading);

        server.Dispose();
        await Ui.CallAsync(async () => { await Analytics.RefreshAsync(); return true; });
        Assert.Same(loaded, Analytics.CurrentData);
        Assert.False(Analytics.IsLoading);

        // Only the disconnect clears the data, the live count and the previous-day figure.
        await Ui.Do(() => Ble.Disconnect());
        await Until(() => Analytics.CurrentData is null, "the data cleared");
        Assert.Equal(0, Analytics.LiveTotalMoves);
        Assert.Null(Analytics.PreviousDayTotalMoves);
    }

    [Fact]
    public async Task A_serial_with_a_quote_and_a_backslash_reaches_the_server_intact()
    {
        // The C# literal gives SN"7\b, a quote and a backslash that must survive being put into
        // the request.
        const string serial = "SN\"7\\b";
        // A result of two moves would mean the events of both serials were matched.
        using var server = Serve(Event(serial, "Down", "Down", Today, 60), Event("SN7b", "Down", "Down", Today, 60));
        await ConnectedChair(serial);
        await Ui.CallAsync(async () => { await Analytics.RefreshAsync(); return true; });
        Assert.Equal(new UsageAggregation(1, 60, new PostureBreakdown(0, 0, 1, 60, 0, 0)), Analytics.CurrentData);
    }
}
