/*
 * Checks manager rules that the chair jobs depend on: scanning with the radio off, giving up on
 * reconnecting after the backoff while keeping the saved chair, ending auto mode in the model when
 * the chair's countdown reads zero, and showing a Wi-Fi error only after credentials are applied.
 */
using PelteRel.Models;
using PelteRel.Services;
using Windows.Devices.Bluetooth.Advertisement;
using Xunit;

namespace PelteRel.Tests;

/// <summary>The rules the chair jobs rest on.</summary>
public sealed class ChairRuleTests : ChairTest
{
    [Fact]
    public async Task Scanning_with_the_radio_off_is_unavailable_until_a_retry_with_it_on()
    {
        // RadioOn is static, so DisposeAsync in ChairTest turns it back on for the next test.
        BluetoothLEAdvertisementWatcher.RadioOn = false;
        await Ui.Do(() => Ble.StartScanning());
        Assert.Equal(ChairConnectionState.Unavailable, Ble.State);

        BluetoothLEAdvertisementWatcher.RadioOn = true;
        await Ui.Do(() => Ble.StartScanning());   // UnavailableView's Retry
        Assert.Equal(ChairConnectionState.Scanning, Ble.State);
    }

    [Fact]
    public async Task Reconnecting_gives_up_after_the_last_delay_and_keeps_the_saved_chair()
    {
        var chair = await ConnectedChair("SN-GONE");
        chair.IsOn = false;
        await Until(() => Ble.State == ChairConnectionState.Connecting, "reconnecting");

        // 2 + 3 + 5 + 8 + 12 s of backoff, then Disconnected.
        await Task.Delay(TimeSpan.FromSeconds(28));
        Assert.Equal(ChairConnectionState.Connecting, Ble.State);
        await Until(() => Ble.State == ChairConnectionState.Disconnected, "gave up", seconds: 8);
        // Giving up keeps the saved chair, unlike an explicit disconnect.
        Assert.Equal(chair.Address, SettingsStore.LastChairAddress);
    }

    [Fact]
    public async Task Two_zero_countdown_reads_end_auto_mode_in_the_model()
    {
        var chair = await ConnectedChair("SN-COUNTDOWN");
        Assert.True(await Ui.CallAsync(() => Ble.SetAutoPeriodAsync(60)));
        Assert.True(await Ui.CallAsync(() => Ble.SetAutoModeAsync(true)));
        await Until(() => Ble.CountdownSeconds is > 0 and < 60, "counting down");

        // Falling asleep stops auto mode on the chair, whose countdown then reads zero.
        chair.PutToSleep();
        // Auto mode ends in the model with no call from the test, and the countdown is cleared
        // with it.
        await Until(() => Ble.LastAutoModeRaw == 0, "auto mode ended");
        Assert.Null(Ble.CountdownSeconds);
    }

    [Fact]
    public async Task A_wifi_error_message_shows_only_after_applying_credentials()
    {
        // Status 7 opens setup without showing any message until an apply fails.
        var chair = NewChair("SN-WIFI-ERR", wifiStatus: 7);
        Assert.True(await Ui.CallAsync(() => Ble.ConnectAsync(chair.Address)));
        Assert.Equal(ChairConnectionState.WifiSetup, Ble.State);
        Assert.Null(Ble.WifiErrorMessage);

        Assert.True(await Ui.CallAsync(() => Ble.ApplyWifiConfigAsync("Nowhere", "secret")));
        Assert.Equal("Network not found — please scan again.", Ble.WifiErrorMessage);
    }
}
