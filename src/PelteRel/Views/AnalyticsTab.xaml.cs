/*
 * Shows posture analytics from the shared AnalyticsService singleton in a WinUI user control. The
 * constructor subscribes to the service's Changed event and sets the range selector to the
 * service's current range. It then draws once and starts a refresh. Each Changed notification
 * re-renders on the UI thread. Render fills in the move total, a comparison with the previous day
 * shown only for today, and per-posture percentages, durations and transition counts. Choosing a
 * range in the selector asks the service to load that range.
 */
using System;
using PelteRel.Models;
using PelteRel.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;


namespace PelteRel.Views
{
    public sealed partial class AnalyticsTab : UserControl
    {
        /// <summary>
        /// Set while the constructor selects an item in code, so OnRangeChanged does not send the
        /// range it just read back to the service.
        /// </summary>
        private bool _suppressRangeChange;

        public AnalyticsTab()
        {
            this.InitializeComponent();

            var svc = AnalyticsService.Instance;
            svc.Changed += OnAnalyticsChanged;
            // Unsubscribing on Unloaded stops the singleton's event from keeping this control
            // alive and rendering into it after it leaves the tree.
            this.Unloaded += (_, _) => svc.Changed -= OnAnalyticsChanged;

            _suppressRangeChange = true;
            // Relies on the selector's items being in the same order as the AnalyticsTimeRange
            // values, so the enum's integer value picks the matching item.
            try { RangeSelector.SelectedItem = RangeSelector.Items[(int)svc.CurrentRange]; }
            finally { _suppressRangeChange = false; }

            Render();
            // The refresh is not awaited, and its result reaches the screen through the Changed
            // event.
            _ = svc.RefreshAsync();
        }

        private async void OnRangeChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
        {
            if (_suppressRangeChange) return;
            // IndexOf gives -1 when nothing is selected, and the clamp turns that into 0, the
            // first range, while also capping the index at Year.
            var index = Math.Clamp(sender.Items.IndexOf(sender.SelectedItem), 0, (int)AnalyticsTimeRange.Year);
            await AnalyticsService.Instance.SetRangeAsync((AnalyticsTimeRange)index);
        }

        private void OnAnalyticsChanged(object? sender, EventArgs e)
        {
            // Changed may be raised off the UI thread, so the render is queued onto this control's
            // dispatcher.
            DispatcherQueue.TryEnqueue(Render);
        }

        private void Render()
        {
            var svc = AnalyticsService.Instance;

            // The spinner shows only while the first load has no data yet, so during a reload the
            // old numbers stay on screen.
            LoadingRing.Visibility = (svc.IsLoading && svc.CurrentData is null)
                ? Visibility.Visible : Visibility.Collapsed;
            ErrorLine.Visibility = Visibility.Collapsed;

            var data = svc.CurrentData;
            if (data is null)
            {
                TotalMovesText.Text = "—";
                VsYesterdayText.Visibility = Visibility.Collapsed;
                ResetPostureBars();
                return;
            }

            TotalMovesText.Text = svc.LiveTotalMoves.ToString();
            UpdateVsYesterday(svc);

            var postures = data.Postures;
            var total = postures.SitDurationSeconds + postures.StandDurationSeconds + postures.FlamingoDurationSeconds;
            // When every duration is zero, dividing by 1 gives 0% for each posture instead of NaN.
            var safeTotal = total <= 0 ? 1.0 : total;

            // For example, 1800s sitting, 1200s standing and 0 flamingo give a total of 3000,
            // which yields 60%, 40% and 0%.
            var sitPct = postures.SitDurationSeconds / safeTotal * 100.0;
            var standPct = postures.StandDurationSeconds / safeTotal * 100.0;
            var flamingoPct = postures.FlamingoDurationSeconds / safeTotal * 100.0;

            SitPercentText.Text = $"{Math.Round(sitPct)}%";
            StandPercentText.Text = $"{Math.Round(standPct)}%";
            FlamingoPercentText.Text = $"{Math.Round(flamingoPct)}%";

            SitDurationText.Text = FormatDuration(postures.SitDurationSeconds);
            StandDurationText.Text = FormatDuration(postures.StandDurationSeconds);
            FlamingoDurationText.Text = FormatDuration(postures.FlamingoDurationSeconds);

            SitBar.Value = sitPct;
            StandBar.Value = standPct;
            FlamingoBar.Value = flamingoPct;

            SitTransitionsText.Text = $"{postures.SitMoves} transitions";
            StandTransitionsText.Text = $"{postures.StandMoves} transitions";
            FlamingoTransitionsText.Text = $"{postures.FlamingoMoves} transitions";
        }

        private void UpdateVsYesterday(AnalyticsService svc)
        {
            if (svc.CurrentRange != AnalyticsTimeRange.Today)
            {
                VsYesterdayText.Visibility = Visibility.Collapsed;
                return;
            }

            // Without a previous-day figure, no comparison is shown.
            if (svc.PreviousDayTotalMoves is not int previous)
            {
                VsYesterdayText.Visibility = Visibility.Collapsed;
                return;
            }

            // This branch also prevents the division by zero in the percentage below.
            if (previous == 0)
            {
                VsYesterdayText.Text = "Nice, back to moving!";
                VsYesterdayText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 102, 204, 136));
                VsYesterdayText.Visibility = Visibility.Visible;
                return;
            }

            // For example, 120 moves today against 100 yesterday gives +20%, while 80 gives -20%,
            // where the minus comes from the number itself. Zero or a rise is shown in green and a
            // drop in orange.
            var delta = (double)(svc.LiveTotalMoves - previous) / previous * 100.0;
            var rounded = Math.Round(delta);
            var sign = delta >= 0 ? "+" : "";
            VsYesterdayText.Text = $"{sign}{rounded}% vs yesterday";
            VsYesterdayText.Foreground = new SolidColorBrush(delta >= 0
                ? Windows.UI.Color.FromArgb(255, 102, 204, 136)
                : Windows.UI.Color.FromArgb(255, 238, 136, 102));
            VsYesterdayText.Visibility = Visibility.Visible;
        }

        private void ResetPostureBars()
        {
            SitPercentText.Text = StandPercentText.Text = FlamingoPercentText.Text = "—";
            SitDurationText.Text = StandDurationText.Text = FlamingoDurationText.Text = "—";
            SitBar.Value = StandBar.Value = FlamingoBar.Value = 0;
            SitTransitionsText.Text = StandTransitionsText.Text = FlamingoTransitionsText.Text = "0 transitions";
        }

        private static string FormatDuration(double seconds)
        {
            // Under a minute shows truncated seconds; otherwise minutes are truncated, so 3725s
            // becomes 62 minutes and is shown as "1h 2m".
            if (seconds < 60) return $"{(int)seconds}s";
            var totalMinutes = (int)(seconds / 60.0);
            var hours = totalMinutes / 60;
            var minutes = totalMinutes % 60;
            return hours > 0 ? $"{hours}h {minutes}m" : $"{minutes}m";
        }
    }
}
