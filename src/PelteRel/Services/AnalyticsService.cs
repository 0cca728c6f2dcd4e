/*
 * Keeps a running count of chair leg movements by combining totals polled from a repository with
 * live leg changes reported by BluetoothManager. Its BluetoothManager event handlers drive it. On
 * Ready it starts a dispatcher timer whose interval depends on the selected range, and on
 * Disconnected it stops the timer and clears every result. Each poll sets the baseline to the
 * fetched total and zeroes the session count, while leg changes between polls add to that count,
 * so LiveTotalMoves is the baseline plus recent moves. State changes are announced through Changed
 * on the dispatcher queue.
 */
using System;
using System.Threading.Tasks;
using PelteRel.Models;
using Microsoft.UI.Dispatching;

namespace PelteRel.Services;

internal sealed class AnalyticsService
{
    private static AnalyticsService? _instance;
    /// <summary>
    /// Created on first read; the dispatcher queue captured at construction belongs to whichever
    /// thread reads Instance first.
    /// </summary>
    public static AnalyticsService Instance => _instance ??= new AnalyticsService();

    public AnalyticsTimeRange CurrentRange { get; private set; }
    public UsageAggregation? CurrentData { get; private set; }
    public int? PreviousDayTotalMoves { get; private set; }
    public int LiveTotalMoves { get; private set; }
    public bool IsLoading { get; private set; }

    public event EventHandler? Changed;

    private readonly IAnalyticsRepository _repository = new MosAnalyticsRepository();
   
    /// <summary>
    /// _baselineMoves holds the total from the last poll that returned data; _sessionMoves counts
    /// leg changes seen since then.
    /// </summary>
    private int _baselineMoves;
    private int _sessionMoves;

    /// <summary>
    /// Null means no reading yet, so the first chair state after a reset only records positions and
    /// counts no move.
    /// </summary>
    private bool? _prevLeftLegUp;
    private bool? _prevRightLegUp;

    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    private DispatcherQueueTimer? _pollTimer;

    private AnalyticsService()
    {
        var ble = BluetoothManager.Instance;
        ble.StateChanged += OnBleStateChanged;
        ble.ChairStateChanged += OnChairStateChanged;
        ble.ConnectedChairChanged += OnConnectedChairChanged;
    }

    public async Task SetRangeAsync(AnalyticsTimeRange range)
    {
        // The range is set before StartPolling so the new timer gets the matching interval, then a
        // poll runs at once instead of waiting for the first tick.
        CurrentRange = range;
        StartPolling();
        await PollNowAsync();
    }

    public async Task RefreshAsync() => await PollNowAsync();

    private void OnBleStateChanged(object? sender, EventArgs e)
    {
        if (BluetoothManager.Instance.State == ChairConnectionState.Ready)
        {
            StartPolling();
            // Not awaited: the event handler returns before the first poll finishes.
            _ = PollNowAsync(); 
        }
        else if (BluetoothManager.Instance.State == ChairConnectionState.Disconnected)
        {
            // On disconnect, listeners see no data and zero moves until the next Ready poll.
            StopPolling();
            ResetBlendingState();
            CurrentData = null;
            PreviousDayTotalMoves = null;
            LiveTotalMoves = 0;
            FireChanged();
        }
    }

    private void OnConnectedChairChanged(object? sender, EventArgs e)
    {      
        // A different chair makes the baseline and the last leg positions meaningless, so both
        // restart.
        ResetBlendingState();
    }

    private void OnChairStateChanged(object? sender, EventArgs e)
    {
        var state = BluetoothManager.Instance.LastChairState;
        if (state is null) return;

        int newMovementsDetected = 0;

        // Each leg whose up/down value differs from the previous reading counts as one move; both
        // legs flipping between two readings adds 2.
        if (_prevLeftLegUp is not null && _prevLeftLegUp != state.LeftLegUp) newMovementsDetected++;
        if (_prevRightLegUp is not null && _prevRightLegUp != state.RightLegUp) newMovementsDetected++;

        _prevLeftLegUp = state.LeftLegUp;
        _prevRightLegUp = state.RightLegUp;

        // Changed fires only when a move was counted, not for every state report.
        if (newMovementsDetected > 0)
        {
            _sessionMoves += newMovementsDetected;
            UpdateLiveTotal();
            FireChanged();
        }
    }

    private void StartPolling()
    {
        // Stopping first means a restart replaces the existing timer rather than running a second
        // one beside it.
        StopPolling();
        _pollTimer = _dispatcher.CreateTimer();
        _pollTimer.Interval = PollIntervalFor(CurrentRange);
        _pollTimer.Tick += async (_, _) => await PollNowAsync();
        _pollTimer.Start();
    }

    private void StopPolling()
    {
        if (_pollTimer is null) return;
        _pollTimer.Stop();
        _pollTimer = null;
    }

    /// <summary>
    /// Wider ranges poll less often, from 10 s for Today to 300 s for Year; unrecognised values
    /// fall back to 10 s.
    /// </summary>
    private static TimeSpan PollIntervalFor(AnalyticsTimeRange r) => r switch
    {
        AnalyticsTimeRange.Today => TimeSpan.FromSeconds(10),
        AnalyticsTimeRange.SevenDays => TimeSpan.FromSeconds(30),
        AnalyticsTimeRange.ThirtyDays => TimeSpan.FromSeconds(120),
        AnalyticsTimeRange.Year => TimeSpan.FromSeconds(300),
        _ => TimeSpan.FromSeconds(10)
    };

    private async Task PollNowAsync()
    {
        var serial = BluetoothManager.Instance.ConnectedChair?.SerialNumber;
        // With no connected chair or an empty serial the poll returns without touching IsLoading
        // or raising Changed.
        if (string.IsNullOrEmpty(serial)) return;

        IsLoading = true;
        FireChanged();

        try
        {
            var data = await GetUsageInternalAsync(serial, CurrentRange);
            // A null result keeps the previous CurrentData and baseline, so live counting
            // continues from the old anchor.
            if (data is not null)
            {
                CurrentData = data;

                // Anchor live blending baseline exactly to API totals
                _baselineMoves = data.TotalMoves;
                // With the session count at zero, LiveTotalMoves equals the fetched total until
                // new leg changes arrive.
                _sessionMoves = 0;
                UpdateLiveTotal();
            }

            // Only Today fetches a comparison, the one-day window starting yesterday; other ranges
            // clear it.
            if (CurrentRange == AnalyticsTimeRange.Today)
            {
                var yesterday = DateOnly.FromDateTime(DateTime.Today.AddDays(-1));
                var yesterdayUsage = await _repository.GetAggregatedUsageAsync(serial, yesterday, yesterday.AddDays(1));
                PreviousDayTotalMoves = yesterdayUsage?.TotalMoves;
            }
            else PreviousDayTotalMoves = null;
        }
        catch (Exception) { }
        finally
        {
            // Runs after success or a swallowed failure alike, so listeners always see loading
            // end.
            IsLoading = false;
            FireChanged();
        }
    }

    public Task<UsageAggregation?> GetTodayUsageAsync(string chairSerial)
        => GetUsageInternalAsync(chairSerial, AnalyticsTimeRange.Today);

    public Task<UsageAggregation?> GetUsageAsync(string? chairSerial, AnalyticsTimeRange range)
        => GetUsageInternalAsync(chairSerial, range);

    private async Task<UsageAggregation?> GetUsageInternalAsync(string? chairSerial, AnalyticsTimeRange range)
    {
        // A blank or whitespace serial returns null without calling the repository.
        if (string.IsNullOrWhiteSpace(chairSerial)) return null;

        var today = DateOnly.FromDateTime(DateTime.Today);
        // Each range ends at tomorrow and starts far enough back to span its day count including
        // today: SevenDays on the 10th gives start 4th, end 11th.
        var (startDate, endDate) = range switch
        {
            AnalyticsTimeRange.Today => (today, today.AddDays(1)),
            AnalyticsTimeRange.SevenDays => (today.AddDays(-6), today.AddDays(1)),
            AnalyticsTimeRange.ThirtyDays => (today.AddDays(-29), today.AddDays(1)),
            AnalyticsTimeRange.Year => (today.AddDays(-364), today.AddDays(1)),
            _ => (today, today.AddDays(1)),
        };

        return await _repository.GetAggregatedUsageAsync(chairSerial, startDate, endDate);
    }

    private void ResetBlendingState()
    {
        _baselineMoves = 0;
        _sessionMoves = 0;
        _prevLeftLegUp = null;
        _prevRightLegUp = null;
        // Does not raise Changed; the disconnect path fires it itself afterwards.
        LiveTotalMoves = 0;
    }

    private void UpdateLiveTotal()
    {
        LiveTotalMoves = _baselineMoves + _sessionMoves;
    }

    private void FireChanged()
    {
        // Queuing the invoke makes handlers run on the thread whose queue was captured at
        // construction, whichever thread calls this.
        _dispatcher.TryEnqueue(() => Changed?.Invoke(this, EventArgs.Empty));
    }
}
