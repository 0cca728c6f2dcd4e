/*
 * Shows the connected chair's settings, read from the shared BluetoothManager instance, and lets
 * the user change motor strength, ask for Wi-Fi reconfiguration, and start or reset a firmware
 * update from a picked .zip file. The constructor subscribes one handler to three manager events,
 * and that handler queues Render onto the UI thread. Render rebuilds every displayed value from
 * the manager's current state, so the view keeps no copy of the data. The _suppressMotorEvents
 * flag is set by Render and read by OnMotorCommit, so that seating the slider is not mistaken for
 * a user change.
 */
using System;
using PelteRel.Models;
using PelteRel.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace PelteRel.Views;

/// <summary>
/// The chair-bound Settings surface: Wi-Fi status, firmware version + update from a picked
/// file, OTA progress, motor setting, lifetime-moves/serial/timezone readout.
/// Re-renders on every settings echo, Wi-Fi scan and OTA event.
/// </summary>
public sealed partial class SettingsTab : UserControl
{
    // Set while Render() seats the motor slider from a confirmed echo, so the commit
    // handler doesn't write it straight back.
    private bool _suppressMotorEvents;

    public SettingsTab()
    {
        InitializeComponent();
        var manager = BluetoothManager.Instance;
        manager.AutoControlsChanged  += OnSettingsRelevantChanged;
        manager.WifiScanStateChanged += OnSettingsRelevantChanged;
        manager.OtaStateChanged      += OnSettingsRelevantChanged;
        // Initial render so the view shows the current state before any event fires.
        Render();
        // The singleton manager's event lists would otherwise keep this control referenced and
        // keep calling Render on it after it leaves the tree.
        Unloaded += (_, _) =>
        {
            manager.AutoControlsChanged  -= OnSettingsRelevantChanged;
            manager.WifiScanStateChanged -= OnSettingsRelevantChanged;
            manager.OtaStateChanged      -= OnSettingsRelevantChanged;
        };
    }

    /// <summary>
    /// Events may be raised on any thread, but XAML elements may only be touched on their own UI
    /// thread, so Render is queued there. The TryEnqueue result is ignored, so a refused enqueue
    /// drops that one refresh.
    /// </summary>
    private void OnSettingsRelevantChanged(object? sender, EventArgs e)
        => DispatcherQueue.TryEnqueue(Render);

    private void Render()
    {
        var manager = BluetoothManager.Instance;
        var chair = manager.ConnectedChair;

        SerialLine.Text        = string.IsNullOrEmpty(chair?.SerialNumber) ? "—" : chair!.SerialNumber;
        // N0 adds group separators under the current culture, so 12345 becomes "12,345 moves" in
        // en-US.
        LifetimeMovesLine.Text = manager.LifetimeMoves is { } moves ? $"{moves:N0} moves" : "—";

        // Timezone: shown in orange when it differs from the local zone.
        var chairTz = manager.ChairTimezone;
        TimezoneLine.Text = string.IsNullOrEmpty(chairTz) ? "—" : chairTz;
        // An empty or unconvertible zone counts as a match, so it keeps the theme's primary text
        // brush.
        TimezoneLine.Foreground = TimezoneMatchesLocal(chairTz)
            ? (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"]
            : new SolidColorBrush(Color.FromArgb(255, 0xFF, 0x99, 0x44));

        // The finally block clears the flag even if a setter throws, so later user commits are
        // never silently ignored.
        _suppressMotorEvents = true;
        try
        {
            if (manager.MotorStrength is { } ms)
            {
                // A reported value outside the slider range is clamped for the thumb, while the
                // label below still shows the unclamped value.
                MotorSlider.Value          = Math.Clamp((int)ms, (int)MotorSlider.Minimum, (int)MotorSlider.Maximum);
                MotorSlider.IsEnabled      = true;
                MotorStrengthLabel.Text    = $"{ms}%";
            }
            else
            {
                // With no reading yet, the slider is disabled so the user cannot commit a value
                // the chair never reported.
                MotorSlider.IsEnabled      = false;
                MotorStrengthLabel.Text    = "—";
            }
        }
        finally { _suppressMotorEvents = false; }

        // Only status code 4 counts as connected. This drives both the dot colour and whether the
        // SSID is shown.
        var (statusLabel, statusIsConnected) = WifiStatusLabel(manager.LastWifiStatus);
        WifiStatusText.Text = statusLabel;
        WifiStatusDot.Fill  = new SolidColorBrush(statusIsConnected
            ? Color.FromArgb(255, 0x66, 0xCC, 0x88)
            : Color.FromArgb(255, 0xFF, 0x99, 0x44));
        // The SSID only shows once the chair is associated with it (the status code says
        // so) — not merely because credentials exist.
        WifiNetworkLine.Text = statusIsConnected && !string.IsNullOrEmpty(manager.ConfiguredWifiSSID)
            ? manager.ConfiguredWifiSSID
            : "—";

        var sw = manager.ConnectedChair?.SoftwareRevision ?? string.Empty;
        var fw = manager.ConnectedChair?.FirmwareRevision ?? string.Empty;
        // If only one revision is known, the other side is left blank. For example, sw "1.2" with
        // an empty fw gives "1.2 / ".
        VersionLine.Text = string.IsNullOrEmpty(sw) && string.IsNullOrEmpty(fw) ? "—" : $"{sw} / {fw}";

        RenderOtaState(manager.OtaState);
    }

    /// <summary>
    /// Every call first collapses all four elements. Any state the switch does not match therefore
    /// leaves them all hidden.
    /// </summary>
    private void RenderOtaState(OtaState state)
    {
        // Hide everything first; show the relevant panel only.
        SelectFirmwareButton.Visibility = Visibility.Collapsed;
        OtaProgressPanel.Visibility     = Visibility.Collapsed;
        OtaSuccessPanel.Visibility      = Visibility.Collapsed;
        OtaErrorPanel.Visibility        = Visibility.Collapsed;

        switch (state)
        {
            case OtaState.Idle:
                SelectFirmwareButton.Visibility = Visibility.Visible;
                break;
            case OtaState.Preparing p:
                OtaProgressPanel.Visibility = Visibility.Visible;
                OtaProgressLabel.Text       = $"{p.Cpu} — preparing…";
                OtaProgressBar.IsIndeterminate = true;
                OtaProgressDetail.Text      = string.Empty;
                break;
            case OtaState.Transferring t:
                OtaProgressPanel.Visibility    = Visibility.Visible;
                OtaProgressLabel.Text          = $"{t.Cpu} — transferring";
                OtaProgressBar.IsIndeterminate = false;
                // Progress is treated as a 0–1 fraction. For 0.425 the bar gets 42.5, and the
                // detail shows "42%" because the int cast truncates.
                OtaProgressBar.Value           = t.Progress * 100.0;
                OtaProgressDetail.Text         = $"{(int)(t.Progress * 100)}%";
                break;
            case OtaState.Flashing f:
                OtaProgressPanel.Visibility    = Visibility.Visible;
                OtaProgressLabel.Text          = $"{f.Cpu} — {f.Status}";
                // This check avoids dividing by zero when the page total is unknown. Page 30 of
                // 120 gives a bar value of 25.
                if (f.TotalPages > 0)
                {
                    OtaProgressBar.IsIndeterminate = false;
                    OtaProgressBar.Value           = f.Page / (double)f.TotalPages * 100.0;
                    OtaProgressDetail.Text         = $"Page {f.Page} / {f.TotalPages}";
                }
                else
                {
                    OtaProgressBar.IsIndeterminate = true;
                    OtaProgressDetail.Text         = string.Empty;
                }
                break;
            case OtaState.Success:
                OtaSuccessPanel.Visibility = Visibility.Visible;
                break;
            case OtaState.Error e:
                OtaErrorPanel.Visibility = Visibility.Visible;
                OtaErrorText.Text        = e.Message;
                break;
        }
    }

    private static bool TimezoneMatchesLocal(string? chairTz)
    {
        if (string.IsNullOrEmpty(chairTz)) return true; // nothing to compare yet — don't flag
        try
        {
            // Converts the Windows zone id to its IANA name, such as "Pacific Standard Time" to
            // "America/Los_Angeles", so it can be compared with the chair's string
            // case-insensitively.
            var localIana = TimeZoneConverter.TZConvert.WindowsToIana(TimeZoneInfo.Local.Id);
            return string.Equals(chairTz, localIana, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any conversion failure is treated as a match, so the timezone is never flagged
            // orange on an error.
            return true;
        }
    }

    // Wi-Fi status code → { label, isConnected }.
    private static (string label, bool isConnected) WifiStatusLabel(byte? status) => status switch
    {
        0 => ("Disabled",         false),
        1 => ("Not Configured",   false),
        2 => ("Error",            false),
        3 => ("Connecting…",      false),
        4 => ("Connected",        true),
        5 => ("Disconnected",     false),
        6 => ("Network Not Found", false),
        7 => ("Invalid Password", false),
        8 => ("Internal Error",   false),
        9 => ("Disconnecting…",   false),
        _ => ("Unknown",          false),
    };

    // Slider behaviour: live percentage readout while dragging; the value is only sent
    // when the slider loses pointer capture.
    private void OnMotorValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        => MotorStrengthLabel.Text = $"{(int)e.NewValue}%";

    private async void OnMotorCommit(object sender, PointerRoutedEventArgs e)
    {
        if (_suppressMotorEvents) return; // Render() seating the slider, not the user
        // The slider value is truncated to a byte. The displayed value is reseated only when a
        // later settings echo triggers Render.
        await BluetoothManager.Instance.SetMotorStrengthAsync((byte)MotorSlider.Value);
    }

    // Terms and privacy links.
    private async void OnTermsClicked(object sender, RoutedEventArgs e)
    {
        // ContentDialog needs the XamlRoot of the hosting window before ShowAsync, or it cannot be
        // shown.
        var dlg = new TermsViewerDialog { XamlRoot = XamlRoot };
        await dlg.ShowAsync();
    }

    private async void OnPrivacyClicked(object sender, RoutedEventArgs e)
    {
        var dlg = new PrivacyPolicyDialog { XamlRoot = XamlRoot };
        await dlg.ShowAsync();
    }

    private void OnConfigureWifiClicked(object sender, RoutedEventArgs e)
        => BluetoothManager.Instance.RequestWifiReconfigure();

    private async void OnSelectFirmwareClicked(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add(".zip");
        picker.SuggestedStartLocation = PickerLocationId.Downloads;
        // In a desktop WinUI app the picker must be tied to a window handle before it is shown.
        InitializeWithWindow.Initialize(picker, App.MainWindowHandle);

        var file = await picker.PickSingleFileAsync();
        // PickSingleFileAsync returns null when the user cancels, and then nothing starts.
        if (file != null)
        {
            // This call is not awaited. Progress reaches the view through OtaStateChanged events
            // that re-run Render and RenderOtaState.
            BluetoothManager.Instance.StartOtaUpdateAsync(file.Path);
        }
    }

    /// <summary>
    /// Nothing is redrawn here directly. The resulting state is rendered by the OtaStateChanged
    /// handler.
    /// </summary>
    private void OnOtaResetClicked(object sender, RoutedEventArgs e)
        => BluetoothManager.Instance.ResetOtaState();
}
