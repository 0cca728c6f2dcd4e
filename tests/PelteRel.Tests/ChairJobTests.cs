/*
 * Drives the Bluetooth manager singleton through the Ui dispatcher against simulated chairs,
 * covering scanning and automatic reconnection, what a connect reads and writes, Wi-Fi setup, leg
 * and auto-mode controls, motor strength, waking, firmware update from a zip, dropped links and
 * power events. Each test sets characteristic values on a new simulated chair by UUID before
 * connecting, then calls manager methods as the views do. Results returned by a call are asserted
 * at once; anything the chair reports back later is polled with Until. The tests share one
 * manager, so each cleans up through ChairTest and resets state it changed, such as the update
 * state.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;
using PelteRel.Models;
using PelteRel.Services;
using Xunit;

namespace PelteRel.Tests;

/// <summary>The chair jobs, driven through BluetoothManager.Instance as the views drive it.</summary>
public sealed class ChairJobTests : ChairTest
{
    [Fact]
    public async Task Scan_lists_each_chair_once_and_reconnects_to_the_saved_one_by_itself()
    {
        // ConnectedChair leaves this chair's address saved as the last chair, which the manager
        // later reconnects to.
        var saved = await ConnectedChair("SN-SAVED");
        // The user then picks a chair that is out of reach: that connect fails, the saved one stays saved.
        Assert.False(await Ui.CallAsync(() => Ble.ConnectAsync(0xBAD)));
        // Switched off so that the scan below cannot reconnect to it before the listing is
        // checked.
        saved.IsOn = false;
        // A lowercase name is still listed, while the chair named Speaker is not.
        var other = NewChair("SN-OTHER", name: "zendaren mini");
        NewChair("SN-SPEAKER", name: "Speaker");

        await Ui.Do(() => Ble.StartScanning());
        await Until(() => Ble.FoundDevices.Count == 1, "the other chair listed");
        // Waiting through repeated advertisements shows that the same chair is not added twice.
        await Task.Delay(500);   // several more rounds of advertisements
        Assert.Equal([other.Address], await Ui.Call(() => Ble.FoundDevices.Select(d => d.BluetoothAddress).ToList()));

        // Turning the saved chair back on while scanning is enough for the manager to connect to
        // it unasked.
        saved.IsOn = true;
        await Until(() => Ble.State == ChairConnectionState.Ready, "reconnected to the saved chair");
        Assert.Equal("SN-SAVED", Ble.ConnectedChair?.SerialNumber);
    }

    [Fact]
    public async Task Connect_reads_the_chair_writes_the_user_and_gates_on_wifi()
    {
        // Set before connecting, since the email is written to the chair's user name
        // characteristic during the connect.
        SettingsStore.AnalyticsUserEmail = "sam@example.com";
        var chair = NewChair("SN-CONNECT");
        // The u8 literals give the UTF-8 bytes the chair would serve.
        chair[BleUuids.FirmwareRevision] = "1.2"u8.ToArray();
        chair[BleUuids.SoftwareRevision] = "3.4"u8.ToArray();
        chair[BleUuids.WifiSSID] = "Home"u8.ToArray();
        Assert.True(await Ui.CallAsync(() => Ble.ConnectAsync(chair.Address)));

        Assert.Equal(ChairConnectionState.Ready, Ble.State);
        Assert.Equal(new ChairInfo("SN-CONNECT", "1.2", "3.4"), Ble.ConnectedChair);
        // A new simulated chair reports both legs down and a zero third value.
        Assert.Equal(new ChairStateValue(false, false, 0), Ble.LastChairState);
        Assert.Equal("Home", Ble.ConfiguredWifiSSID);
        Assert.Equal(chair.Address, SettingsStore.LastChairAddress);
        Assert.Equal("sam@example.com", chair.ReadString(BleUuids.UserName));
        // Only checks that some time zone text was written during the connect.
        Assert.NotEmpty(chair.ReadString(BleUuids.TzInfo));

        // The admin fallback address is kept off the chair; a chair without Wi-Fi opens mandatory setup.
        SettingsStore.AnalyticsUserEmail = SettingsStore.AdminFallbackEmail;
        // The harness default Wi-Fi status is 4; status 1 here makes the connect end in mandatory
        // setup.
        var offline = NewChair("SN-OFFLINE", wifiStatus: 1);
        Assert.True(await Ui.CallAsync(() => Ble.ConnectAsync(offline.Address)));
        Assert.Equal(ChairConnectionState.WifiSetup, Ble.State);
        Assert.True(Ble.IsWifiSetupMandatory);
        Assert.Equal(offline.Address, SettingsStore.LastChairAddress);
        // Empty because the admin fallback address was not written to this chair.
        Assert.Empty(offline.ReadString(BleUuids.UserName));
    }

    [Fact]
    public async Task Wifi_setup_lists_networks_and_applies_the_password()
    {
        var chair = NewChair("SN-WIFI", wifiStatus: 1);
        chair.AddNetwork("Home", "secret");
        chair.AddNetwork("Office", "work");
        Assert.True(await Ui.CallAsync(() => Ble.ConnectAsync(chair.Address)));

        // The scan call returns before the list fills, so the list is awaited separately.
        await Ui.CallAsync(async () => { await Ble.ScanNetworksAsync(); return true; });
        await Until(() => Ble.AvailableNetworks.SequenceEqual(["Home", "Office"]), "both networks listed");

        await Ui.Do(() => Ble.CancelWifiSetup());
        // Cancel is ignored while setup is mandatory.
        Assert.Equal(ChairConnectionState.WifiSetup, Ble.State);   // mandatory: no cancel

        // Applying reports true even with the wrong password; the failure shows only as the error
        // message and the unchanged state.
        Assert.True(await Ui.CallAsync(() => Ble.ApplyWifiConfigAsync("Home", "guess")));
        Assert.Equal(ChairConnectionState.WifiSetup, Ble.State);
        Assert.Equal("Incorrect password — please try again.", Ble.WifiErrorMessage);

        // The right password ends setup, records the network name and clears the earlier error.
        Assert.True(await Ui.CallAsync(() => Ble.ApplyWifiConfigAsync("Home", "secret")));
        Assert.Equal(ChairConnectionState.Ready, Ble.State);
        Assert.Equal("Home", Ble.ConfiguredWifiSSID);
        Assert.Null(Ble.WifiErrorMessage);

        // A setup the user asked for is not mandatory, so cancelling it returns to Ready.
        await Ui.Do(() => Ble.RequestWifiReconfigure());
        Assert.Equal(ChairConnectionState.WifiSetup, Ble.State);
        await Ui.Do(() => Ble.CancelWifiSetup());
        Assert.Equal(ChairConnectionState.Ready, Ble.State);
    }

    [Fact]
    public async Task Controls_move_the_legs_and_run_auto_mode()
    {
        var chair = await ConnectedChair("SN-CONTROLS");

        // The call succeeding does not update the state; the leg position comes from the chair's
        // report, hence the wait.
        Assert.True(await Ui.CallAsync(() => Ble.ToggleLeftLegAsync()));
        await Until(() => Ble.LastChairState?.LeftLegUp == true, "left leg up, as the chair reports");
        Assert.False(Ble.LastChairState!.RightLegUp);

        Assert.True(await Ui.CallAsync(() => Ble.SetAutoPatternAsync(2)));
        Assert.True(await Ui.CallAsync(() => Ble.SetAutoPeriodAsync(600)));
        Assert.Equal([2], chair[BleUuids.AutoModeSelector]);
        // The period goes over as a four-byte unsigned value in BitConverter's host byte order.
        Assert.Equal(BitConverter.GetBytes(600u), chair[BleUuids.AutoPeriod]);
        Assert.Equal((byte)2, Ble.LastAutoModeSelector);
        Assert.Equal(600u, Ble.LastAutoPeriodSeconds);

        Assert.True(await Ui.CallAsync(() => Ble.SetAutoModeAsync(true)));
        Assert.Equal([1], chair[BleUuids.AutoMode]);
        // Right after enabling with a 600 s period, the countdown read back from the chair lies
        // between 590 and 600.
        await Until(() => Ble.CountdownSeconds is >= 590 and < 600, "the countdown read from the chair");

        Assert.True(await Ui.CallAsync(() => Ble.SetAutoModeAsync(false)));
        Assert.Equal([0], chair[BleUuids.AutoMode]);
        await Until(() => Ble.CountdownSeconds is null, "the countdown cleared");
    }

    [Fact]
    public async Task Motor_strength_is_clamped_and_lifetime_moves_average_the_odometers()
    {
        var chair = NewChair("SN-SETTINGS");
        // With odometers of 101 and 100, (101 + 100) / 2 reads as 100, so the half is dropped.
        chair[BleUuids.LeftOdometer] = BitConverter.GetBytes(101u);
        chair[BleUuids.RightOdometer] = BitConverter.GetBytes(100u);
        Assert.True(await Ui.CallAsync(() => Ble.ConnectAsync(chair.Address)));
        Assert.Equal(100u, Ble.LifetimeMoves);
        Assert.Equal((byte)35, Ble.MotorStrength);

        // A request of 80 is clamped to 50, and the same value is written to both the left and the
        // right motor.
        Assert.True(await Ui.CallAsync(() => Ble.SetMotorStrengthAsync(80)));
        Assert.Equal([50], chair[BleUuids.LeftMotorSound]);
        Assert.Equal([50], chair[BleUuids.RightMotorSound]);
        Assert.Equal((byte)50, Ble.MotorStrength);
    }

    [Fact]
    public async Task A_sleeping_chair_is_woken_with_auto_mode_left_off()
    {
        var chair = await ConnectedChair("SN-SLEEP");

        // Sleep is noticed from the chair's side, so the flag is awaited.
        chair.PutToSleep();
        await Until(() => Ble.ChairIsAsleep, "asleep");

        Assert.True(await Ui.CallAsync(() => Ble.WakeAsync()));
        Assert.False(Ble.ChairIsAsleep);
        Assert.Equal([0], chair[BleUuids.AutoMode]);
        Assert.Equal((byte)0, Ble.LastAutoModeRaw);
    }

    [Fact]
    public async Task Firmware_zip_is_sent_stm32_then_esp32_and_the_chair_reconnects()
    {
        var chair = await ConnectedChair("SN-FIRMWARE");
        // Patterned images of 1000 and 601 bytes make any reordered, dropped or cut byte show in
        // the comparison.
        var stm32 = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
        var esp32 = Enumerable.Range(0, 601).Select(i => (byte)(i * 13)).ToArray();
        // The STM32 image sits in a folder inside the zip; both entries are found by name.
        var zip = Zip(("release/FlamingoB1.bin", stm32), ("Flamingo-Firmware.bin", esp32));
        var seen = new List<OtaState>();
        // The handler runs on the UI thread, and the list is copied there too at 367, so reading
        // it never races the handler.
        await Ui.Do(() => Ble.OtaStateChanged += (_, _) => seen.Add(Ble.OtaState));

        await Ui.CallAsync(async () => { await Ble.StartOtaUpdateAsync(zip); return true; });

        // The STM32 image arrives on the chair as V2 firmware and the ESP32 image as V1.
        Assert.Equal(stm32, chair.ReceivedFirmwareV2);
        Assert.Equal(esp32, chair.ReceivedFirmwareV1);
        var states = await Ui.Call(() => seen.ToList());
        // The 1000-byte STM32 image is reported as four pages while writing.
        Assert.Contains(states, s => s is OtaState.Flashing { TotalPages: 4, Status: "Writing to flash" });
        Assert.Contains(new OtaState.Success(), states);
        Assert.Equal(ChairConnectionState.Ready, Ble.State);

        // Auto mode is turned on first so that the countdown, paused for the update, can be seen
        // to run again.
        Assert.True(await Ui.CallAsync(() => Ble.SetAutoModeAsync(true)));
        // A zip holding neither image ends in an error that names both expected files.
        await Ui.CallAsync(async () => { await Ble.StartOtaUpdateAsync(Zip(("readme.txt", [1]))); return true; });
        var error = Assert.IsType<OtaState.Error>(Ble.OtaState);
        Assert.Contains("FlamingoB1.bin", error.Message);
        Assert.Contains("Flamingo-Firmware.bin", error.Message);
        // The link stayed up through the failed update, so the countdown it paused runs again.
        await Until(() => Ble.CountdownSeconds > 0, "the countdown resumed");
        // The update state lives on the shared manager, so it is reset before the next test.
        await Ui.Do(() => Ble.ResetOtaState());
    }

    [Fact]
    public async Task A_dropped_link_reconnects_and_disconnect_forgets_the_chair()
    {
        var chair = await ConnectedChair("SN-DROP");

        // Switching the chair off drops the link, and the manager starts reconnecting.
        chair.IsOn = false;
        await Until(() => Ble.State == ChairConnectionState.Connecting, "reconnecting");
        // The chair returns after one second, inside the first backoff delay.
        await Task.Delay(1000);
        chair.IsOn = true;
        await Until(() => Ble.State == ChairConnectionState.Ready, "back on the chair within the backoff");

        await Ui.Do(() => Ble.Disconnect());
        await Until(() => Ble.State == ChairConnectionState.Disconnected, "disconnected");
        // An explicit disconnect forgets the saved chair, unlike giving up after the backoff.
        Assert.Null(SettingsStore.LastChairAddress);
    }

    [Fact]
    public async Task Resume_and_wifi_outage_keep_the_link()
    {
        var chair = await ConnectedChair("SN-POWER");
        var states = new List<ChairConnectionState>();
        // States are recorded on the UI thread, where StateChanged is subscribed.
        await Ui.Do(() => Ble.StateChanged += (_, _) => states.Add(Ble.State));

        // A resume with no suspend before it counts as a long sleep: the link is rebuilt.
        await SystemEvents.SimulatePowerModeChanged(PowerModes.Resume);
        await Until(() => states.Contains(ChairConnectionState.Connecting), "the link dropped");
        await Until(() => Ble.State == ChairConnectionState.Ready, "reconnected");

        await Ui.Do(states.Clear);
        // A suspend just before the resume makes it a short sleep, which must cause no state
        // change within the second that follows.
        await SystemEvents.SimulatePowerModeChanged(PowerModes.Suspend);
        await SystemEvents.SimulatePowerModeChanged(PowerModes.Resume);
        await Task.Delay(1000);
        Assert.Empty(await Ui.Call(() => states.ToList()));
        Assert.Equal(ChairConnectionState.Ready, Ble.State);

        // Status 5 starts a grace countdown from 300 seconds while the link stays Ready; status 4,
        // the harness default, cancels it.
        chair.SetWifiStatus(5);
        await Until(() => Ble.WifiOfflineRemainingSeconds is > 295 and <= 300, "the grace countdown");
        Assert.Equal(ChairConnectionState.Ready, Ble.State);
        chair.SetWifiStatus(4);
        await Until(() => Ble.WifiOfflineRemainingSeconds is null, "the grace cancelled");
    }

    /// <summary>
    /// Writes the entries to a uniquely named zip in the temp folder and returns its path.
    /// </summary>
    private static string Zip(params (string Name, byte[] Bytes)[] entries)
    {
        var path = Path.Combine(Path.GetTempPath(), $"firmware-{Guid.NewGuid():N}.zip");
        // Disposing the archive when the method returns finishes the zip before the caller opens
        // the path.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, bytes) in entries)
        {
            // Each entry stream is closed before the next entry is created, as a zip archive in
            // Create mode writes one entry at a time.
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(bytes);
        }
        return path;
    }
}
