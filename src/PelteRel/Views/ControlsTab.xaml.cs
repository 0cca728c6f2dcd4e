/*
 * Shows the chair's current leg positions and auto-mode settings, and sends user changes back
 * through the shared BluetoothManager singleton. The manager raises events that are handled by
 * queuing a refresh on this control's DispatcherQueue. Each refresh reads the manager's last known
 * values into the controls. While a refresh runs, _suppressControlEvents is set so that setting a
 * control does not send a write. RunWriteAsync allows one write at a time, disables every input
 * while the write runs, and then refreshes from the manager.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using PelteRel.Services;

namespace PelteRel.Views;

public sealed partial class ControlsTab : UserControl
{
    /// <summary>
    /// Indexed by the auto-mode selector byte, so entry i must describe PatternSelector.Items[i]. A
    /// selector at or past Length is ignored on refresh and never sent on selection.
    /// </summary>
    private static readonly string[] PatternDescriptions =
    {
        "Transition directly between sitting and standing.",
        "Alternate legs in Flamingo.",
        "Try them all: sit, flamingo, stand…and repeat.",
    };

    /// <summary>
    /// Set while UpdateAutoControls assigns values, so the Toggled, SelectionChanged and pointer
    /// handlers return instead of writing back the value just read.
    /// </summary>
    private bool _suppressControlEvents;
    /// <summary>
    /// A click that arrives while a write is running is dropped, not queued.
    /// </summary>
    private bool _writeInFlight;

    public ControlsTab()
    {
        InitializeComponent();

        // The same instance is captured by the Unloaded lambda, so the handlers are removed from
        // the object they were added to and the singleton no longer refers to this control after
        // unload.
        var manager = BluetoothManager.Instance;
        manager.ChairStateChanged += OnChairStateChanged;
        manager.AutoControlsChanged += OnAutoControlsChanged;
        manager.CountdownChanged += OnCountdownChanged;

        // Fills the controls from cached values at once, so the tab is correct before the next
        // event arrives.
        UpdateLegButtons();
        UpdateAutoControls();
        UpdateCountdownText();

        Unloaded += (_, _) =>
        {
            manager.ChairStateChanged -= OnChairStateChanged;
            manager.AutoControlsChanged -= OnAutoControlsChanged;
            manager.CountdownChanged -= OnCountdownChanged;
        };
    }

    private void OnChairStateChanged(object? sender, EventArgs e)
    {
        // The result of TryEnqueue is ignored, so if it fails, this refresh is skipped until the
        // next event.
        DispatcherQueue.TryEnqueue(UpdateLegButtons);
    }

    private void UpdateLegButtons()
    {
        var state = BluetoothManager.Instance.LastChairState;
        // Null means no chair state has arrived yet, so neither leg can be toggled.
        if (state is null)
        {
            LeftLegButton.IsEnabled = false;
            RightLegButton.IsEnabled = false;
            return;
        }

        LeftLegButton.IsEnabled = true;
        RightLegButton.IsEnabled = true;
        // The icon shows the direction opposite the leg's current position: a raised leg shows ↓.
        LeftLegIcon.Text = state.LeftLegUp ? "↓" : "↑";
        RightLegIcon.Text = state.RightLegUp ? "↓" : "↑";
    }

    private async void OnLeftLegClicked(object sender, RoutedEventArgs e) =>
        await RunWriteAsync(() => BluetoothManager.Instance.ToggleLeftLegAsync());

    private async void OnRightLegClicked(object sender, RoutedEventArgs e) =>
        await RunWriteAsync(() => BluetoothManager.Instance.ToggleRightLegAsync());

    private void OnAutoControlsChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(UpdateAutoControls);
    }

    private void UpdateAutoControls()
    {
        var manager = BluetoothManager.Instance;
        _suppressControlEvents = true;
        try
        {
            // Each value is applied only if the manager has one, and a missing value leaves its
            // control as it was, disabled included. Only the raw byte 0x01 shows as on; any other
            // byte shows as off.
            if (manager.LastAutoModeRaw is { } mode)
            {
                AutoModeToggle.IsOn = mode == 0x01;
                AutoModeToggle.IsEnabled = true;
            }

            if (manager.LastAutoModeSelector is { } selector && selector < PatternDescriptions.Length)
            {
                PatternSelector.SelectedItem = PatternSelector.Items[selector];
                PatternSelector.IsEnabled = true;
                PatternDescription.Text = PatternDescriptions[selector];
            }

            if (manager.LastAutoPeriodSeconds is { } seconds)
            {
                // A period outside the slider's range is shown at the nearest end. The label is
                // formatted from the clamped value, not the raw one.
                var clamped = Math.Clamp(seconds, PeriodSlider.Minimum, PeriodSlider.Maximum);
                PeriodSlider.Value = clamped;
                PeriodSlider.IsEnabled = true;
                PeriodLabel.Text = FormatPeriod((uint)clamped);
            }
        }
        finally
        {
            _suppressControlEvents = false;
        }
    }

    private async void OnAutoModeToggled(object sender, RoutedEventArgs e)
    {
        if (_suppressControlEvents)
        {
            return;
        }

        await RunWriteAsync(() => BluetoothManager.Instance.SetAutoModeAsync(AutoModeToggle.IsOn));
    }

    private async void OnPatternSelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        if (_suppressControlEvents)
        {
            return;
        }

        // IndexOf returns -1 when nothing is selected, and the bounds check rejects it.
        var index = sender.Items.IndexOf(sender.SelectedItem);
        if (index < 0 || index >= PatternDescriptions.Length)
        {
            return;
        }

        // The description changes at once, before the write completes. The following refresh
        // resets it if the manager reports a different selector.
        PatternDescription.Text = PatternDescriptions[index];
        await RunWriteAsync(() => BluetoothManager.Instance.SetAutoPatternAsync((byte)index));
    }

    private void OnPeriodValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Only the label changes while the slider moves. The write waits for the pointer commit,
        // so no suppress check is needed here.
        PeriodLabel.Text = FormatPeriod((uint)e.NewValue);
    }

    private async void OnPeriodCommit(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_suppressControlEvents)
        {
            return;
        }

        // The cast drops any fraction, so 90.7 is sent as 90 seconds.
        var seconds = (uint)PeriodSlider.Value;
        await RunWriteAsync(() => BluetoothManager.Instance.SetAutoPeriodAsync(seconds));
    }

    /// <summary>
    /// The Task&lt;T&gt; result is awaited and then discarded. If write throws, the finally block
    /// still runs, and the exception reaches the async void caller.
    /// </summary>
    private async Task RunWriteAsync<T>(Func<Task<T>> write)
    {
        if (_writeInFlight)
        {
            return;
        }

        _writeInFlight = true;
        // Every input is disabled so that no second change can start while this write is in
        // progress.
        AutoModeToggle.IsEnabled = false;
        PatternSelector.IsEnabled = false;
        PeriodSlider.IsEnabled = false;
        LeftLegButton.IsEnabled = false;
        RightLegButton.IsEnabled = false;

        try
        {
            await write();
        }
        finally
        {
            _writeInFlight = false;
            // These refreshes re-enable only the controls the manager has values for.
            // UpdateAutoControls sets the suppress flag, so resetting values here sends no writes.
            UpdateAutoControls();
            UpdateLegButtons();
        }
    }

    private void OnCountdownChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(UpdateCountdownText);
    }

    private void UpdateCountdownText()
    {
        var countdown = BluetoothManager.Instance.CountdownSeconds;
        if (countdown is null)
        {
            CountdownText.Visibility = Visibility.Collapsed;
            return;
        }

        // 125 seconds becomes 2 and 5, shown as "Next move in 2:05".
        var total = (int)countdown.Value;
        var minutes = total / 60;
        var seconds = total % 60;
        CountdownText.Text = $"Next move in {minutes}:{seconds:D2}";
        CountdownText.Visibility = Visibility.Visible;
    }

    private static string FormatPeriod(uint seconds)
    {
        var minutes = seconds / 60;
        var remainder = seconds % 60;
        // 90 gives "1 min 30s", 120 gives "2 min", and 45 gives "0 min 45s".
        return remainder == 0 ? $"{minutes} min" : $"{minutes} min {remainder}s";
    }
}
