using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.UI.Dispatching;
using PelteRel.Models;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace PelteRel.Services;

internal sealed class BluetoothManager
{
    private static BluetoothManager? _instance;

    /// <summary>
    /// The dispatcher is captured from the thread that first touches Instance. That access must
    /// happen on the UI thread, or timers and events have no queue.
    /// </summary>
    public static BluetoothManager Instance => _instance ??= new BluetoothManager();

    private const string AdvertisementNamePrefix = "Zendaren";

    // Furniture WIFI status byte: 4 = connected (everything else is failure or still connecting).
    private const byte WifiStatusConnected = 4;

    // Rest-time sleep threshold: no state notification for 12 min → treat as asleep.
    private static readonly TimeSpan SleepTimeoutInterval = TimeSpan.FromMinutes(12);
    private static readonly TimeSpan CountdownPollInterval = TimeSpan.FromMilliseconds(500);

    // 5 min grace before consequences when WiFi is down.
    private static readonly TimeSpan WifiGraceDuration = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan WifiGracePollInterval = TimeSpan.FromSeconds(5);

    // BLE heartbeat: periodic read of WIFI status to detect ungraceful drops.
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan HeartbeatReadTimeout = TimeSpan.FromMilliseconds(1000);

    // After a resume: longer sleeps are treated as a dropped link, shorter ones are verified with a read.
    private static readonly TimeSpan ShortSleepThreshold = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ResumeReadTimeout = TimeSpan.FromSeconds(5);

    // Reconnect backoff sequence (seconds) after a BLE drop: 2s, 3s, 5s, 8s, 12s, then give up.
    private static readonly int[] ReconnectDelaysSeconds = [2, 3, 5, 8, 12];

    /// <summary>
    /// This is null when first access comes from a thread without a dispatcher queue. Every queued
    /// event raise then becomes a no-op.
    /// </summary>
    private readonly DispatcherQueue? _dispatcher = DispatcherQueue.GetForCurrentThread();

    private BluetoothLEAdvertisementWatcher? _watcher;
    private BluetoothLEDevice? _device;
    private readonly Dictionary<Guid, GattCharacteristic> _characteristics = new();
    private readonly List<GattDeviceService> _services = [];

    public ObservableCollection<ChairAdvertisement> FoundDevices { get; } = new();

    private ChairConnectionState _state = ChairConnectionState.Disconnected;
    public ChairConnectionState State
    {
        get => _state;
        // The heartbeat runs exactly while the state is in the Ready/WifiSetup pair. Moving
        // between those two leaves it running; entering or leaving the pair starts or stops it.
        // Subscribers are invoked through the dispatcher.
        private set
        {
            if (_state == value) return;
            bool wasConnected = IsBleConnectedState(_state);
            _state = value;
            bool isConnected = IsBleConnectedState(_state);
            if (isConnected && !wasConnected) StartHeartbeat();
            else if (!isConnected && wasConnected) StopHeartbeat();
            _dispatcher?.TryEnqueue(() => StateChanged?.Invoke(this, EventArgs.Empty));
        }
    }
    public event EventHandler? StateChanged;

    /// <summary>
    /// WifiConnecting and OtaUpdating are excluded, so the heartbeat stops during Wi-Fi apply and
    /// the post-OTA reconnect.
    /// </summary>
    private static bool IsBleConnectedState(ChairConnectionState state) =>
        state is ChairConnectionState.Ready or ChairConnectionState.WifiSetup;

    public ChairInfo? ConnectedChair { get; private set; }
    public event EventHandler? ConnectedChairChanged;

    public event EventHandler? ChairStateChanged;

    // Values read from the chair and maintained alongside the connection. Observers treat these as
    // authoritative when deciding whether to enter a mode.
    public byte? LastWifiStatus { get; private set; }
    public byte? LastAutoModeRaw { get; private set; }
    public uint? LastAutoPeriodSeconds { get; private set; }
    public byte? LastAutoModeSelector { get; private set; }
    public ChairStateValue? LastChairState { get; private set; }
    public uint? LeftOdometer { get; private set; }
    public uint? RightOdometer { get; private set; }
    /// <summary>
    /// Integer average, so 101 and 100 give 100.
    /// </summary>
    public uint? LifetimeMoves => LeftOdometer.HasValue && RightOdometer.HasValue
        ? (LeftOdometer.Value + RightOdometer.Value) / 2
        : null;
    public byte? MotorStrength { get; private set; }
    public event EventHandler? AutoControlsChanged;

    // OTA firmware update over BLE.
    private OtaState _otaState = new OtaState.Idle();
    public OtaState OtaState
    {
        get => _otaState;
        private set
        {
            if (_otaState == value) return;
            _otaState = value;
            _dispatcher?.TryEnqueue(() => OtaStateChanged?.Invoke(this, EventArgs.Empty));
        }
    }
    public event EventHandler? OtaStateChanged;

    // Seconds to the next mode transition, polled over BLE (TO_NEXT_MODE_TRANSITION)
    // since the furniture doesn't push it.
    private double? _countdownSeconds;
    public double? CountdownSeconds
    {
        get => _countdownSeconds;
        private set
        {
            // Boxed comparison, so null to null counts as unchanged.
            if (Equals(_countdownSeconds, value)) return;
            _countdownSeconds = value;
            _dispatcher?.TryEnqueue(() => CountdownChanged?.Invoke(this, EventArgs.Empty));
        }
    }
    public event EventHandler? CountdownChanged;

    // Inferred locally: notifications clear this; a read asleep mode or
    // 12-min idle (no notify events) sets it.
    private bool _chairIsAsleep;
    public bool ChairIsAsleep
    {
        get => _chairIsAsleep;
        private set
        {
            if (_chairIsAsleep == value) return;
            _chairIsAsleep = value;
            _dispatcher?.TryEnqueue(() => ChairIsAsleepChanged?.Invoke(this, EventArgs.Empty));
        }
    }
    public event EventHandler? ChairIsAsleepChanged;

    public ObservableCollection<string> AvailableNetworks { get; } = new();

    private bool _isScanningNetworks;
    public bool IsScanningNetworks
    {
        get => _isScanningNetworks;
        private set
        {
            if (_isScanningNetworks == value) return;
            _isScanningNetworks = value;
            _dispatcher?.TryEnqueue(() => WifiScanStateChanged?.Invoke(this, EventArgs.Empty));
        }
    }

    private string? _wifiErrorMessage;
    public string? WifiErrorMessage
    {
        get => _wifiErrorMessage;
        private set
        {
            if (_wifiErrorMessage == value) return;
            _wifiErrorMessage = value;
            _dispatcher?.TryEnqueue(() => WifiScanStateChanged?.Invoke(this, EventArgs.Empty));
        }
    }
    public event EventHandler? WifiScanStateChanged;

    // WiFi grace countdown (seconds remaining). null = not counting.
    private int? _wifiOfflineRemainingSeconds;
    public int? WifiOfflineRemainingSeconds
    {
        get => _wifiOfflineRemainingSeconds;
        private set
        {
            if (_wifiOfflineRemainingSeconds == value) return;
            _wifiOfflineRemainingSeconds = value;
            _dispatcher?.TryEnqueue(() => WifiGraceChanged?.Invoke(this, EventArgs.Empty));
        }
    }
    public event EventHandler? WifiGraceChanged;

    // True when the 5-min grace expired: no Cancel option, fullscreen WiFi setup.
    // False during the voluntary Change WiFi reconfigure (Cancel visible, no blocking).
    public bool IsWifiSetupMandatory { get; private set; }

    public string ChairTimezone { get; private set; } = string.Empty;
    public string ConfiguredWifiSSID { get; private set; } = string.Empty;

    /// <summary>
    /// This clears asleep and restarts the one-shot 12-minute timer, so each notification pushes
    /// the deadline out again. The timer is created lazily and must be created on the dispatcher
    /// thread.
    /// </summary>
    private void ResetSleepDetection()
    {
        if (ChairIsAsleep) ChairIsAsleep = false;
        if (_sleepTimer is null)
        {
            _sleepTimer = _dispatcher.CreateTimer();
            _sleepTimer.Interval = SleepTimeoutInterval;
            _sleepTimer.IsRepeating = false;
            _sleepTimer.Tick += (_, _) => ChairIsAsleep = true;
        }
        _sleepTimer.Stop();
        _sleepTimer.Start();
    }

    // Clears the timer only — leaves ChairIsAsleep alone. Used when asleep as read.
    private void StopSleepTimer()
    {
        if (_sleepTimer is not null) { _sleepTimer.Stop(); _sleepTimer = null; }
    }

    /// <summary>
    /// Teardown variant: this clears the asleep flag as well as the timer.
    /// </summary>
    private void StopSleepDetection() { StopSleepTimer(); ChairIsAsleep = false; }
    private DispatcherQueueTimer? _sleepTimer;
    private DispatcherQueueTimer? _countdownTimer;
    private bool _hasSeenNonZeroCountdown;
    private int _zeroCountdownPolls;
    private DispatcherQueueTimer? _wifiGraceTimer;
    private DateTime _wifiGraceDeadline;
    private DateTime _wifiGraceNextPoll;

    // Periodic BLE ping — OS fires no event on a power-off, so poll to detect the chair.
    // 1.5 s cadence + 1 s read timeout: drop to Connecting within ~2.5 s worst case.
    private DispatcherQueueTimer? _heartbeatTimer;
    /// <summary>
    /// This is set only by ApplyWifiConfigAsync and cleared on every Wi-Fi gate outcome.
    /// </summary>
    private bool _expectingWifiResult;

    // Reconnect persistence — reconnect automatically after a BLE drop.
    // The last address is also kept in SettingsStore so it survives an app restart.
    private ulong? _lastConnectedAddress;
    private DateTime _suspendedAt = DateTime.MinValue;
    private bool _isOtaActive;
    /// <summary>
    /// Each OTA data write carries at most 250 bytes.
    /// </summary>
    private const int OtaChunkSize = 250;

    // OTA firmware filenames inside the firmware ZIP.
    // CPU1 (STM32) first → wait for flash → CPU2 (ESP32).
    private const string OtaStm32Filename = "FlamingoB1.bin";
    private const string OtaEsp32Filename = "Flamingo-Firmware.bin";

    private DispatcherQueueTimer? _otaStatusPollTimer;
    private bool _otaStm32FlashComplete;
    private byte[]? _otaEsp32Pending;

    /// <summary>
    /// The last address is restored so a scan after restart can auto-connect. The power
    /// subscription is never removed.
    /// </summary>
    private BluetoothManager()
    {
        _lastConnectedAddress = SettingsStore.LastChairAddress;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    /// <summary>
    /// Work is queued to the dispatcher because this event may arrive off the UI thread.
    /// </summary>
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            _suspendedAt = DateTime.UtcNow;
            return;
        }

        if (e.Mode != PowerModes.Resume) return;
        if (_lastConnectedAddress is null) return;

        var resumedAt = DateTime.UtcNow;
        // A missing suspend timestamp counts as an unbounded sleep, so it always takes the
        // long-sleep drop path below.
        var sleepDuration = _suspendedAt > DateTime.MinValue ? resumedAt - _suspendedAt : TimeSpan.MaxValue;

        _dispatcher?.TryEnqueue(async () =>
        {
            // Not connected → kick off a fresh scan.
            if (State == ChairConnectionState.Disconnected || State == ChairConnectionState.Scanning)
            {
                // For Scanning this is a no-op, because StartScanning returns early.
                StartScanning();
                return;
            }

            // Connecting, WifiConnecting, OtaUpdating and Unavailable are left to their own flows.
            if (!IsBleConnectedState(State)) return;

            // After more than 5 min asleep the link is not trusted. The drop path tears down and
            // reconnects with backoff.
            if (sleepDuration > ShortSleepThreshold)
            {
                StopHeartbeat();
                HandleBleDrop();
                return;
            }

            // Short sleep — verify the connection with a state read.
            StopHeartbeat();
            // The heartbeat was stopped just above, so a tick cannot race this verification read
            // and report a second drop.
            ChairStateValue? state = null;
            try
            {
                var readTask = ReadChairStateAsync();
                // The read has 5 s. If it loses, it keeps running but its result is ignored.
                var winner = await Task.WhenAny(readTask, Task.Delay(ResumeReadTimeout));
                if (winner == readTask) state = await readTask;
            }
            catch (Exception)
            {
                // Timeout or read exception: treat as dead below.
            }

            if (state is null)
            {
                HandleBleDrop();
                return;
            }

            // Connection is alive — refresh mode and restart heartbeat.
            LastChairState = state;
            if (state.Mode == 3) { StopSleepTimer(); ChairIsAsleep = true; }
            else ResetSleepDetection();
            ChairStateChanged?.Invoke(this, EventArgs.Empty);

            // The heartbeat is held off for 30 s after a successful check. It is started
            // explicitly because State did not change, so the setter will not start it. It only
            // starts if the link is still Ready or WifiSetup.
            await Task.Delay(TimeSpan.FromSeconds(30));
            if (IsBleConnectedState(State)) StartHeartbeat();
        });
    }

    /// <summary>
    /// A call while Scanning is ignored. Active mode requests scan responses, so names sent there
    /// are also seen.
    /// </summary>
    public void StartScanning()
    {
        if (State == ChairConnectionState.Scanning) return;

        FoundDevices.Clear();
        _watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active,
        };
        _watcher.Received += OnAdvertisementReceived;

        try
        {
            _watcher.Start();
            // State is set only after Start succeeds. A throwing Start leaves Unavailable.
            State = ChairConnectionState.Scanning;
        }
        catch
        {
            _watcher.Received -= OnAdvertisementReceived;
            _watcher = null;
            State = ChairConnectionState.Unavailable;
        }
    }

    public void StopScanning()
    {
        if (_watcher is null) return;
        _watcher.Received -= OnAdvertisementReceived;
        try { _watcher.Stop(); } catch { /* watcher may already be stopped */ }
        _watcher = null;
    }

    private void OnAdvertisementReceived(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementReceivedEventArgs args)
    {
        string? name = args.Advertisement.LocalName;
        if (string.IsNullOrEmpty(name)) return;
        // Advertisements without a local name are dropped. The prefix match ignores case.
        if (!name.StartsWith(AdvertisementNamePrefix, StringComparison.OrdinalIgnoreCase)) return;

        ulong address = args.BluetoothAddress;

        _dispatcher?.TryEnqueue(() => UpsertFoundDevice(address, name));
    }

    /// <summary>
    /// Devices are deduplicated by address. Repeated advertisements only update the name and never
    /// retrigger auto-connect.
    /// </summary>
    private void UpsertFoundDevice(ulong address, string name)
    {
        foreach (var existing in FoundDevices)
        {
            if (existing.BluetoothAddress == address)
            {
                existing.Name = name;
                return;
            }
        }
        FoundDevices.Add(new ChairAdvertisement(address, name));

        // Auto-connect to last known chair (silent reconnect after app restart)
        if (_lastConnectedAddress == address && State == ChairConnectionState.Scanning)
        {
            // ConnectAsync stops the scan, so later advertisements cannot start a second connect.
            _ = ConnectAsync(address);
        }
    }

    public async Task<bool> ConnectAsync(ulong bluetoothAddress)
    {
        StopScanning();
        State = ChairConnectionState.Connecting;

        bool success = await ConnectInternalAsync(bluetoothAddress);
        if (!success)
        {
            // Don't restart scanning on failure — the user can manually press scan if they want to retry.
            // A device opened by the failed attempt is released, so its later disconnect cannot
            // start a reconnect.
            CleanupBleResources();
            State = ChairConnectionState.Disconnected;
            return false;
        }
        return true;
    }

    /// <summary>
    /// This is shared by the first connect, the reconnect backoff, Wi-Fi apply and the post-OTA
    /// reconnect. It never sets Connecting itself; the caller owns that. On success it always
    /// leaves Ready or WifiSetup. Any exception gives false.
    /// </summary>
    private async Task<bool> ConnectInternalAsync(ulong bluetoothAddress)
    {
        _characteristics.Clear();
        DisposeServices();

        if (_device is not null)
        {
            _device.ConnectionStatusChanged -= OnDeviceConnectionStatusChanged;
            _device.Dispose();
            _device = null;
        }

        try
        {
            _device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);
            if (_device is null) return false;
            // The handler is attached before GATT discovery, but it ignores Disconnected while
            // Connecting, WifiConnecting or OtaUpdating. A drop during discovery therefore
            // surfaces only as this method's false return.
            _device.ConnectionStatusChanged += OnDeviceConnectionStatusChanged;

            // Uncached makes discovery come from the device rather than the OS cache.
            var servicesResult = await _device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            if (servicesResult.Status != GattCommunicationStatus.Success) return false;

            foreach (var service in servicesResult.Services)
            {
                // Must keep the service alive: GattCharacteristic instances returned by
                // GetCharacteristicsAsync hold native references rooted in their parent service,
                // so disposing the service while keeping a characteristic invalidates it.
                // DisposeServices releases them on disconnect.
                _services.Add(service);
                var charsResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                // A service whose characteristics fail is skipped. Later reads of its UUIDs then
                // give null or empty and writes give false, without failing the connect.
                if (charsResult.Status != GattCommunicationStatus.Success) continue;

                foreach (var characteristic in charsResult.Characteristics)
                {
                    // Keyed by UUID across all services. A UUID present in two services keeps the
                    // later one.
                    _characteristics[characteristic.Uuid] = characteristic;
                }
            }

            // Read chair identity
            string serialNumber = await ReadStringAsync(BleUuids.SerialNumber);
            string firmwareRev = await ReadStringAsync(BleUuids.FirmwareRevision);
            string softwareRev = await ReadStringAsync(BleUuids.SoftwareRevision);
            ConnectedChair = new ChairInfo(serialNumber, firmwareRev, softwareRev);
            _dispatcher?.TryEnqueue(() => ConnectedChairChanged?.Invoke(this, EventArgs.Empty));

            // Seed initial chair state so UI has mode before first notification
            var chairState = await ReadChairStateAsync();
            LastChairState = chairState;

            // Seed connection-state reads so observers have authoritative values from the start.
            LastAutoModeRaw = await ReadByteAsync(BleUuids.AutoMode);
            // Each read gives null on a miss. The Wi-Fi gate treats a null status as not
            // connected.
            LastAutoPeriodSeconds = await ReadUInt32LEAsync(BleUuids.AutoPeriod);
            LastAutoModeSelector = await ReadByteAsync(BleUuids.AutoModeSelector);
            LastWifiStatus = await ReadByteAsync(BleUuids.WifiStatus);

            // Odometers — nice-to-haves, don't fail connection if unavailable.
            LeftOdometer = await ReadUInt32LEAsync(BleUuids.LeftOdometer);
            RightOdometer = await ReadUInt32LEAsync(BleUuids.RightOdometer);

            // Timezone + cached WiFi SSID — light reads, fail-silent on miss.
            ChairTimezone = await ReadStringAsync(BleUuids.TzInfo);
            ConfiguredWifiSSID = await ReadStringAsync(BleUuids.WifiSSID);

            // Motor sound strength — single value, write to either side as group.
            MotorStrength = await ReadByteAsync(BleUuids.LeftMotorSound);

            // Subscribe to state notifications — these drive sleep detection and UI.
            await SubscribeAsync(BleUuids.AutoPeriod, OnAutoPeriodNotify);
            // Subscription failures are not checked. Handlers attach to fresh characteristic
            // objects on each connect, because the dictionary is rebuilt.
            await SubscribeAsync(BleUuids.ChairStateEvent, OnChairStateEventNotify);
            await SubscribeAsync(BleUuids.ChairState, OnChairStateNotify);
            await SubscribeAsync(BleUuids.WifiStatus, OnWifiStatusNotify);

            if (!string.IsNullOrEmpty(SettingsStore.AnalyticsUserEmail)
                && SettingsStore.AnalyticsUserEmail != SettingsStore.AdminFallbackEmail)
            {
                await WriteStringAsync(BleUuids.UserName, SettingsStore.AnalyticsUserEmail);
            }

            await WriteStringAsync(BleUuids.TzInfo, GetLocalIanaTimeZone());
            // This is written after all subscriptions are attached, so events sent from here on
            // have handlers.
            await WriteByteAsync(BleUuids.SendEvents, 1);

            // Wi-Fi gate: if chair isn't connected to Wi-Fi, force the inline setup flow.
            // Connecting still needs to succeed first (BLE link works either way) so the user
            // can be walked through Wi-Fi selection from inside the app.
            if (LastWifiStatus == WifiStatusConnected)
            {
                WifiErrorMessage = null;
                _expectingWifiResult = false;
                // The address is persisted in both branches, but only after a full connect has
                // succeeded.
                _lastConnectedAddress = bluetoothAddress;
                SettingsStore.LastChairAddress = bluetoothAddress;
                // This transition is what starts the heartbeat, through the State setter.
                State = ChairConnectionState.Ready;
                // Seed sleep state from reads; subsequent transitions come via notifications.
                if (LastAutoModeRaw == 1)
                    _dispatcher?.TryEnqueue(StartCountdownPolling);
                // Mode 3 seeds asleep without starting the idle timer. Any other mode starts the
                // 12-minute idle timer.
                _dispatcher?.TryEnqueue(() =>
                {
                    if (LastChairState?.Mode == 3) { ChairIsAsleep = true; }
                    else ResetSleepDetection();
                });
            }
            else
            {
                // The error text is shown only when this connect follows ApplyWifiConfigAsync. A
                // plain connect to an offline chair opens setup with no message.
                if (_expectingWifiResult)
                    WifiErrorMessage = WifiErrorString(LastWifiStatus);
                _expectingWifiResult = false;
                _lastConnectedAddress = bluetoothAddress;
                SettingsStore.LastChairAddress = bluetoothAddress;
                // Mandatory setup cannot be cancelled. It ends only when a status-4 notification
                // arrives.
                IsWifiSetupMandatory = true;
                State = ChairConnectionState.WifiSetup;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task ScanNetworksAsync()
    {
        AvailableNetworks.Clear();
        IsScanningNetworks = true;

        try
        {
            // Read the SSID count first, then select and read each entry by index.
            byte count = (await ReadByteAsync(BleUuids.WifiSSIDListCounter)).GetValueOrDefault();
            // A missing count is treated as 0.
            if (count == 0) return;

            for (int i = 0; i < count; i++)
            {
                // Writing an index selects which SSID WifiSSIDSingle returns. The scan stops at
                // the first failed select, and empty names are skipped.
                if (!await WriteByteAsync(BleUuids.WifiSSIDListCounter, (byte)i)) break;
                var ssid = await ReadStringAsync(BleUuids.WifiSSIDSingle);
                if (!string.IsNullOrEmpty(ssid))
                {
                    _dispatcher?.TryEnqueue(() => AvailableNetworks.Add(ssid));
                }
            }
        }
        finally
        {
            IsScanningNetworks = false;
        }
    }

    public async Task<bool> ApplyWifiConfigAsync(string ssid, string password)
    {
        if (_device is null) return false;
        // The address is captured first because ConnectInternalAsync disposes _device. The
        // sequence is SSID, password, timezone, enable, a 4 s pause, then the reconnect loop.
        ulong address = _device.BluetoothAddress;
        // WifiConnecting hides the scrim so the connect animation can play and a failure is visible.
        State = ChairConnectionState.WifiConnecting;
        WifiErrorMessage = null;
        // This makes the reconnect's Wi-Fi gate turn a non-4 status into an error message instead
        // of silently opening setup.
        _expectingWifiResult = true;

        // The password is sent only if the SSID write succeeded.
        bool ok = await WriteStringAsync(BleUuids.WifiSSID, ssid);
        if (ok) ok = await WriteStringAsync(BleUuids.WifiPassword, password);
        if (!ok) return FailWifiConfig("Couldn't send credentials to the chair. Please try again.");

        // Send tz BEFORE wifi_enable so the furniture can sync its clock once WiFi comes up.
        await WriteStringAsync(BleUuids.TzInfo, GetLocalIanaTimeZone());
        // The timezone write's result is not checked, so a failure there does not abort setup.
        if (!await WriteByteAsync(BleUuids.WifiEnable, 1))
            return FailWifiConfig("Couldn't apply WiFi configuration. Please try again.");

        // Pause first so the chair can apply the new WiFi configuration before reconnecting.
        await Task.Delay(TimeSpan.FromSeconds(4));

        // Retry every 2 s for up to 30 s so a transiently slow connect on a weak
        // furniture BLE link doesn't fail the whole setup.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        // After the 4 s pause this allows roughly 15 attempts at 2 s spacing, fewer when attempts
        // are slow. The last attempt may start just before the deadline.
        while (DateTime.UtcNow < deadline)
        {
            // Success can still land in WifiSetup when the status is not 4. WifiErrorMessage then
            // carries the mapped reason.
            if (await ConnectInternalAsync(address)) return true;   // Ready gate does the success check + UI flip
            await Task.Delay(TimeSpan.FromSeconds(2));
        }

        return FailWifiConfig("Couldn't reconnect to the chair after WiFi setup. Please try again.");
    }

    /// <summary>
    /// This always returns false so callers can return it directly.
    /// </summary>
    private bool FailWifiConfig(string message)
    {
        WifiErrorMessage = message;
        _expectingWifiResult = false;
        // Stay in the WiFi setup flow with message set so the user can pick a different network.
        State = ChairConnectionState.WifiSetup;
        return false;
    }

    public void DismissWifiError() => WifiErrorMessage = null;

    private static string? WifiErrorString(byte? status) => status switch
    {
        7 => "Incorrect password — please try again.",
        6 => "Network not found — please scan again.",
        2 or 8 => "Connection failed — please try again.",
        1 => "WiFi is not configured — pick a network and connect.",
        3 or 5 or 9 => null,    // still connecting / select-network required — shouldn't reach here during setup
        _ => "Could not connect to WiFi — please try again.",
    };

    /// <summary>
    /// A Windows zone ID that cannot be converted falls back to "UTC".
    /// </summary>
    private static string GetLocalIanaTimeZone()
    {
        try
        {
            return TimeZoneConverter.TZConvert.WindowsToIana(TimeZoneInfo.Local.Id);
        }
        catch
        {
            return "UTC";
        }
    }

    // ---- Notify callbacks ----

    private void OnAutoPeriodNotify(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        var reader = DataReader.FromBuffer(args.CharacteristicValue);
        reader.ByteOrder = ByteOrder.LittleEndian;
        // Payloads shorter than 4 bytes are ignored. The property is set on the Bluetooth thread,
        // and events are queued.
        if (args.CharacteristicValue.Length < 4) return;
        LastAutoPeriodSeconds = reader.ReadUInt32();

        _dispatcher?.TryEnqueue(() =>
        {
            ResetSleepDetection();
            AutoControlsChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    private void OnChairStateEventNotify(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        // A state event only counts as activity for sleep inference.
        _dispatcher?.TryEnqueue(ResetSleepDetection);
    }

    private void OnChairStateNotify(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        var state = ReadChairState(args.CharacteristicValue);
        LastChairState = state;
        // This is computed before queueing, so only the first mode-1 report while the model says
        // auto is off counts as promotion. That covers auto mode started from the chair itself,
        // and it starts countdown polling.
        bool promoted = state.Mode == 1 && LastAutoModeRaw != 1;
        if (promoted) LastAutoModeRaw = 1;
        _dispatcher?.TryEnqueue(() =>
        {
            // Mode 3 stops the idle timer and marks the chair asleep. Any other mode counts as
            // activity.
            if (state.Mode == 3) { StopSleepTimer(); ChairIsAsleep = true; }
            else ResetSleepDetection();
            if (promoted)
            {
                StartCountdownPolling();
                AutoControlsChanged?.Invoke(this, EventArgs.Empty);
            }
            ChairStateChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    // ---- Command writes ----

    public Task<bool> ToggleLeftLegAsync() => WriteByteAsync(BleUuids.ChairToggle, 0);
    public Task<bool> ToggleRightLegAsync() => WriteByteAsync(BleUuids.ChairToggle, 1);

    public async Task<bool> SetAutoModeAsync(bool enabled)
    {
        // Turning auto ON: re-write the pattern first so AutoPeriod/AutoModeSelector reflect
        // what we *want*, not whatever the chair last commanded.
        // Skip re-write if we have no prior selection.
        if (enabled && LastAutoModeSelector is byte prevSelector)
        {
            // The stored selector is rewritten, with a 200 ms pause, only when one is known. A
            // failed rewrite aborts before auto mode is touched.
            if (!await WriteByteAsync(BleUuids.AutoModeSelector, prevSelector)) return false;
            await Task.Delay(200);
        }

        // The model changes only after the write succeeds.
        bool ok = await WriteByteAsync(BleUuids.AutoMode, enabled ? (byte)1 : (byte)0);
        if (ok)
        {
            LastAutoModeRaw = enabled ? (byte)1 : (byte)0;
            _dispatcher?.TryEnqueue(() =>
            {
                if (enabled) StartCountdownPolling(); else StopCountdownPolling();
                AutoControlsChanged?.Invoke(this, EventArgs.Empty);
            });
        }
        return ok;
    }

    public async Task<bool> SetAutoPatternAsync(byte pattern)
    {
        bool ok = await WriteByteAsync(BleUuids.AutoModeSelector, pattern);
        if (ok)
        {
            LastAutoModeSelector = pattern;
            _dispatcher?.TryEnqueue(() => AutoControlsChanged?.Invoke(this, EventArgs.Empty));
        }
        return ok;
    }

    public async Task<bool> SetAutoPeriodAsync(uint seconds)
    {
        bool ok = await WriteUInt32LEAsync(BleUuids.AutoPeriod, seconds);
        if (ok)
        {
            LastAutoPeriodSeconds = seconds;
            _dispatcher?.TryEnqueue(() => AutoControlsChanged?.Invoke(this, EventArgs.Empty));
        }
        return ok;
    }

    public async Task<bool> SetMotorStrengthAsync(byte value)
    {
        // The value is clamped to 20..50, so 10 becomes 20 and 80 becomes 50.
        byte clamped = (byte)Math.Clamp((int)value, 20, 50);
        // Firmware has no group-write API — write both sides in lockstep.
        bool okLeft = await WriteByteAsync(BleUuids.LeftMotorSound, clamped);
        // The right side is written even if the left failed. The model updates only when both
        // succeed, so a partial failure can leave the sides differing.
        bool okRight = await WriteByteAsync(BleUuids.RightMotorSound, clamped);
        bool ok = okLeft && okRight;
        if (ok)
        {
            MotorStrength = clamped;
            _dispatcher?.TryEnqueue(() => AutoControlsChanged?.Invoke(this, EventArgs.Empty));
        }
        return ok;
    }

    // User-initiated WiFi change while connected. Voluntary — Cancel is allowed, no countdown.
    public void RequestWifiReconfigure()
    {
        // Ready to WifiSetup stays inside the connected pair, so the heartbeat keeps running.
        IsWifiSetupMandatory = false;
        State = ChairConnectionState.WifiSetup;
    }

    // Voluntary cancel — return to Ready without changing the chair's WiFi.
    public void CancelWifiSetup()
    {
        // This is a no-op outside WifiSetup or during mandatory setup.
        if (State != ChairConnectionState.WifiSetup) return;
        if (IsWifiSetupMandatory) return;   // no cancel during mandatory setup
        WifiErrorMessage = null;
        _expectingWifiResult = false;
        State = ChairConnectionState.Ready;
    }

    /// <summary>
    /// Any status notification counts as activity. Status 4 ends setup, mandatory or not, and
    /// cancels a running grace. A non-4 status in Ready starts the grace, and repeated non-4
    /// statuses do not restart it. In WifiConnecting no transition happens; the reconnect's gate
    /// decides.
    /// </summary>
    private void OnWifiStatusNotify(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        var status = ReadByte(args.CharacteristicValue);
        LastWifiStatus = status;
        _dispatcher?.TryEnqueue(() =>
        {
            ResetSleepDetection();
            if (status == WifiStatusConnected)
            {
                switch (State)
                {
                    case ChairConnectionState.WifiSetup:
                        WifiErrorMessage = null;
                        _expectingWifiResult = false;
                        IsWifiSetupMandatory = false;
                        State = ChairConnectionState.Ready;
                        break;
                    case ChairConnectionState.Ready:
                        // Back online after an offline episode.
                        CancelWifiGrace();
                        break;
                }
            }
            else if (State == ChairConnectionState.Ready)
            {
                // Chair lost its Wi-Fi link — start the 5-min grace, don't jump to setup yet.
                StartWifiGrace();
            }
        });
    }

    private void OnDeviceConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        // This is raised on a Bluetooth thread, so State is read here off the UI thread before the
        // drop is queued.
        if (sender.ConnectionStatus != BluetoothConnectionStatus.Disconnected) return;

        // Don't clobber an in-flight connect or OTA flash — their own error handlers own state.
        if (State == ChairConnectionState.Connecting ||
            State == ChairConnectionState.WifiConnecting ||
            State == ChairConnectionState.OtaUpdating)
            return;

        _dispatcher?.TryEnqueue(HandleBleDrop);
    }

    // ---- Heartbeat ----

    private void StartHeartbeat()
    {
        if (_heartbeatTimer is not null) return;
        _heartbeatTimer = _dispatcher.CreateTimer();
        _heartbeatTimer.Interval = HeartbeatInterval;
        _heartbeatTimer.Tick += OnHeartbeatTick;
        _heartbeatTimer.Start();
    }

    private void StopHeartbeat()
    {
        if (_heartbeatTimer is null) return;
        _heartbeatTimer.Stop();
        _heartbeatTimer.Tick -= OnHeartbeatTick;
        _heartbeatTimer = null;
    }

    /// <summary>
    /// A 1.5 s interval with a 1 s read timeout means a tick finishes before the next fires. Worst
    /// case, a drop is noticed about 2.5 s after the chair goes silent.
    /// </summary>
    private async void OnHeartbeatTick(DispatcherQueueTimer sender, object args)
    {
        if (!IsBleConnectedState(State)) return;
        // A real GATT read — ConnectionStatus alone isn't reliable.
        if (!_characteristics.TryGetValue(BleUuids.WifiStatus, out var characteristic)) return;

        try
        {
            var readTask = characteristic.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask();
            var timeoutTask = Task.Delay(HeartbeatReadTimeout);
            var winner = await Task.WhenAny(readTask, timeoutTask);
            // A timeout and a non-success status both count as a drop. Result is read only after
            // readTask has won, so it is already complete. A read that finishes late is abandoned.
            if (winner != readTask
                || readTask.Result.Status != GattCommunicationStatus.Success)
            {
                HandleBleDrop();
            }
        }
        catch (Exception)
        {
            // Any exception = dead link.
            HandleBleDrop();
        }
    }

    // ---- Reconnect ----

    // Tears down BLE and tries to reconnect to the same chair with a graceful backoff.
    // BLE resets to Disconnected only after the full reconnect budget is exhausted.
    private void HandleBleDrop()
    {
        // All timers stop and the model is cleared before deciding. Entering Connecting here also
        // makes the connection-status handler ignore further disconnects while the retries run.
        StopHeartbeat();
        CancelWifiGrace();
        StopCountdownPolling();
        StopSleepDetection();
        CleanupBleResources();

        if (_lastConnectedAddress is ulong address)
        {
            State = ChairConnectionState.Connecting;
            _ = ReconnectWithRetriesAsync(address);
        }
        else
        {
            State = ChairConnectionState.Disconnected;
        }
    }

    /// <summary>
    /// Waits total 2+3+5+8+12 = 30 s, plus each attempt's own time, before giving up. Disconnect
    /// clears the address, which makes the loop exit at its next check without touching state.
    /// </summary>
    private async Task ReconnectWithRetriesAsync(ulong address)
    {
        for (int i = 0; i < ReconnectDelaysSeconds.Length; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(ReconnectDelaysSeconds[i]));
            if (_lastConnectedAddress != address) return;   // user intervened

            bool ok = await ConnectInternalAsync(address);
            if (ok) return;   // ConnectInternalAsync owns the final state (Ready or WifiSetup)
        }

        // The address stays stored, so a later scan can still auto-connect. The last attempt's
        // device is released, so its later disconnect cannot start another round.
        CleanupBleResources();
        State = ChairConnectionState.Disconnected;
    }

    // ---- BLE resource teardown (shared by HandleBleDrop and Disconnect) ----

    private void CleanupBleResources()
    {
        // Characteristics are cleared before their parent services are disposed. Model reads reset
        // to null, so observers do not act on stale values.
        _characteristics.Clear();
        DisposeServices();
        if (_device is not null)
        {
            _device.ConnectionStatusChanged -= OnDeviceConnectionStatusChanged;
            _device.Dispose();
            _device = null;
        }

        ConnectedChair = null;
        AvailableNetworks.Clear();
        WifiErrorMessage = null;
        IsWifiSetupMandatory = false;
        LastChairState = null;
        LastAutoModeRaw = null;
        LastAutoModeSelector = null;
        LastAutoPeriodSeconds = null;
        LeftOdometer = null;
        RightOdometer = null;
        LastWifiStatus = null;
    }

    // ---- Manual disconnect ----

    // User-initiated disconnect — clears the last address so we don't auto-reconnect.
    public void Disconnect()
    {
        // The address is cleared before the drop, so it ends in Disconnected and any running retry
        // loop exits.
        _lastConnectedAddress = null;
        SettingsStore.LastChairAddress = null;
        StopScanning();
        HandleBleDrop();
    }

    // ---- Helpers ----

    private void DisposeServices()
    {
        // Dispose errors are swallowed so one failing service does not leave the rest alive.
        foreach (var service in _services)
        {
            try { service.Dispose(); } catch { }
        }
        _services.Clear();
    }

    // Wake: briefly enable auto mode, then disable it again.
    public async Task<bool> WakeAsync()
    {
        // If the first write fails, nothing changes. Afterwards the model says auto off and awake
        // even when the off write fails; the return value reports that write.
        if (!await WriteByteAsync(BleUuids.AutoMode, 1)) return false;
        await Task.Delay(TimeSpan.FromSeconds(1));
        bool ok = await WriteByteAsync(BleUuids.AutoMode, 0);
        LastAutoModeRaw = 0;
        StopCountdownPolling();
        ChairIsAsleep = false;
        ResetSleepDetection();
        _dispatcher?.TryEnqueue(() => AutoControlsChanged?.Invoke(this, EventArgs.Empty));
        return ok;
    }

    // ---- Wi-Fi grace countdown ----

    private void StartWifiGrace()
    {
        // This is idempotent, so a running grace keeps its original deadline. Ticks come every 1
        // s, and status is re-read every 5 s.
        if (_wifiGraceTimer is not null) return;
        var now = DateTime.UtcNow;
        _wifiGraceDeadline = now + WifiGraceDuration;
        _wifiGraceNextPoll = now + WifiGracePollInterval;

        _wifiGraceTimer = _dispatcher.CreateTimer();
        _wifiGraceTimer.Interval = TimeSpan.FromSeconds(1);
        _wifiGraceTimer.Tick += OnWifiGraceTick;
        _wifiGraceTimer.Start();

        UpdateGraceRemaining();
    }

    private void CancelWifiGrace()
    {
        if (_wifiGraceTimer is null) return;
        _wifiGraceTimer.Stop();
        _wifiGraceTimer.Tick -= OnWifiGraceTick;
        _wifiGraceTimer = null;
        WifiOfflineRemainingSeconds = null;
    }

    private async void OnWifiGraceTick(DispatcherQueueTimer sender, object args)
    {
        try
        {
            var now = DateTime.UtcNow;

            // On expiry, setup becomes mandatory and an SSID scan starts at once.
            if (now >= _wifiGraceDeadline)
            {
                CancelWifiGrace();
                IsWifiSetupMandatory = true;
                State = ChairConnectionState.WifiSetup;
                _ = ScanNetworksAsync();
                return;
            }

            UpdateGraceRemaining();

            // Over the 300 s grace, this gives about 60 status reads.
            if (now < _wifiGraceNextPoll) return;
            _wifiGraceNextPoll = now + WifiGracePollInterval;

            var status = await ReadByteAsync(BleUuids.WifiStatus);
            if (status is { } s) LastWifiStatus = s;
            if (status == WifiStatusConnected) CancelWifiGrace();
        }
        catch (Exception)
        {
            // Continue the tick regardless; HandleBleDrop fires if BLE actually drops.
        }
    }

    private void UpdateGraceRemaining()
    {
        var remaining = _wifiGraceDeadline - DateTime.UtcNow;
        // Truncated and clamped: 299.6 s shows 299, and a past deadline shows 0.
        WifiOfflineRemainingSeconds = remaining > TimeSpan.Zero ? (int)remaining.TotalSeconds : 0;
    }

    // ---- Countdown polling (driven by auto mode on / chair-observed promotion) ----

    private void StartCountdownPolling()
    {
        // This is idempotent. It is seeded with the period so the bar starts full before the first
        // read.
        if (_countdownTimer is not null) return;

        _hasSeenNonZeroCountdown = false;
        _zeroCountdownPolls = 0;

        // Seed from real read so the bar starts at the correct value, not blank.
        if (LastAutoPeriodSeconds is uint seedSeconds) CountdownSeconds = seedSeconds;

        _countdownTimer = _dispatcher.CreateTimer();
        _countdownTimer.Interval = CountdownPollInterval;
        _countdownTimer.Tick += OnCountdownTick;
        _countdownTimer.Start();
    }

    private void StopCountdownPolling()
    {
        if (_countdownTimer is null) return;
        _countdownTimer.Stop();
        _countdownTimer.Tick -= OnCountdownTick;
        _countdownTimer = null;
        CountdownSeconds = null;
        _hasSeenNonZeroCountdown = false;
        _zeroCountdownPolls = 0;
    }

    /// <summary>
    /// Zeros read before any non-zero value are ignored, since the chair has not started counting.
    /// After a non-zero value, two consecutive zero reads (about 1 s at 500 ms) end auto mode in
    /// the model. A single zero between cycles is tolerated. A failed read leaves the value and
    /// counters untouched.
    /// </summary>
    private async void OnCountdownTick(DispatcherQueueTimer sender, object args)
    {
        try
        {
            var seconds = await ReadFloat32Async(BleUuids.TimeToNextTransition);
            if (seconds is not float s) return;

            // 12.7 becomes 12, and negative values become 0.
            double floored = Math.Max(0, Math.Floor(s));
            CountdownSeconds = floored;

            if (floored > 0)
            {
                _hasSeenNonZeroCountdown = true;
                _zeroCountdownPolls = 0;
                return;
            }

            if (!_hasSeenNonZeroCountdown) return;   // chair hasn't ticked yet

            _zeroCountdownPolls++;
            if (_zeroCountdownPolls < 2) return;    // grace for the in-flight next-cycle notify

            // 0 sustained → auto mode has ended; clear it in the model.
            LastAutoModeRaw = 0;
            StopCountdownPolling();
            AutoControlsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Miss or failure gives an empty string. Exceptions from the read propagate, unlike the write
    /// helpers, which catch them.
    /// </summary>
    private async Task<string> ReadStringAsync(Guid uuid)
    {
        if (!_characteristics.TryGetValue(uuid, out var c)) return string.Empty;

        var result = await c.ReadValueAsync(BluetoothCacheMode.Uncached);
        if (result.Status != GattCommunicationStatus.Success) return string.Empty;

        return ReadStringValue(result.Value);
    }

    private async Task<byte?> ReadByteAsync(Guid uuid)
    {
        if (!_characteristics.TryGetValue(uuid, out var c)) return null;

        var result = await c.ReadValueAsync(BluetoothCacheMode.Uncached);
        if (result.Status != GattCommunicationStatus.Success || result.Value.Length < 1) return null;

        return ReadByte(result.Value);
    }

    private async Task<float?> ReadFloat32Async(Guid uuid)
    {
        if (!_characteristics.TryGetValue(uuid, out var c)) return null;

        var result = await c.ReadValueAsync(BluetoothCacheMode.Uncached);
        if (result.Status != GattCommunicationStatus.Success || result.Value.Length < 4) return null;

        return ReadFloat32(result.Value);
    }

    /// <summary>
    /// The first 4 bytes are read little-endian; any extra bytes are ignored.
    /// </summary>
    private async Task<uint?> ReadUInt32LEAsync(Guid uuid)
    {
        if (!_characteristics.TryGetValue(uuid, out var c)) return null;

        var result = await c.ReadValueAsync(BluetoothCacheMode.Uncached);
        if (result.Status != GattCommunicationStatus.Success || result.Value.Length < 4) return null;

        var reader = DataReader.FromBuffer(result.Value);
        reader.ByteOrder = ByteOrder.LittleEndian;
        return reader.ReadUInt32();
    }

    private async Task<ChairStateValue?> ReadChairStateAsync()
    {
        if (!_characteristics.TryGetValue(BleUuids.ChairState, out var c)) return null;

        var result = await c.ReadValueAsync(BluetoothCacheMode.Uncached);
        if (result.Status != GattCommunicationStatus.Success || result.Value.Length < 3) return null;

        return ReadChairState(result.Value);
    }

    /// <summary>
    /// DataWriter encodes UTF-8 by default, with no terminator or length prefix.
    /// </summary>
    private async Task<bool> WriteStringAsync(Guid uuid, string value)
    {
        if (!_characteristics.TryGetValue(uuid, out var c)) return false;

        try
        {
            var writer = new DataWriter();
            writer.WriteString(value);
            var status = await c.WriteValueAsync(writer.DetachBuffer());
            return status == GattCommunicationStatus.Success;
        }
        catch { return false; }
    }

    private async Task<bool> WriteByteAsync(Guid uuid, byte value)
    {
        if (!_characteristics.TryGetValue(uuid, out var c)) return false;

        try
        {
            var writer = new DataWriter();
            writer.WriteByte(value);
            var status = await c.WriteValueAsync(writer.DetachBuffer());
            return status == GattCommunicationStatus.Success;
        }
        catch { return false; }
    }

    private async Task<bool> WriteUInt32LEAsync(Guid uuid, uint value)
    {
        if (!_characteristics.TryGetValue(uuid, out var c)) return false;

        try
        {
            var writer = new DataWriter();
            writer.ByteOrder = ByteOrder.LittleEndian;
            writer.WriteUInt32(value);
            var status = await c.WriteValueAsync(writer.DetachBuffer());
            return status == GattCommunicationStatus.Success;
        }
        catch { return false; }
    }

    private async Task<bool> WriteRawAsync(Guid uuid, byte[] bytes)
    {
        if (!_characteristics.TryGetValue(uuid, out var c)) return false;
        try
        {
            var writer = new DataWriter();
            writer.WriteBytes(bytes);
            var status = await c.WriteValueAsync(writer.DetachBuffer());
            return status == GattCommunicationStatus.Success;
        }
        catch { return false; }
    }

    private async Task<byte[]?> ReadRawAsync(Guid uuid)
    {
        if (!_characteristics.TryGetValue(uuid, out var c)) return null;
        var result = await c.ReadValueAsync(BluetoothCacheMode.Uncached);
        if (result.Status != GattCommunicationStatus.Success) return null;
        var reader = DataReader.FromBuffer(result.Value);
        var bytes = new byte[result.Value.Length];
        reader.ReadBytes(bytes);
        return bytes;
    }

    private async Task<bool> SubscribeAsync(Guid uuid, TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handler)
    {
        if (!_characteristics.TryGetValue(uuid, out var c)) return false;

        try
        {
            var status = await c.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status != GattCommunicationStatus.Success) return false;

            // The handler is attached only after the notify descriptor write succeeds.
            c.ValueChanged += handler;
            return true;
        }
        catch { return false; }
    }

    private static byte ReadByte(IBuffer buffer)
    {
        var reader = DataReader.FromBuffer(buffer);
        return reader.ReadByte();
    }

    private static float ReadFloat32(IBuffer buffer)
    {
        var reader = DataReader.FromBuffer(buffer);
        reader.ByteOrder = ByteOrder.LittleEndian;
        return reader.ReadSingle();
    }

    /// <summary>
    /// The whole buffer is decoded, so any trailing padding bytes stay in the string.
    /// </summary>
    private static string ReadStringValue(IBuffer buffer)
    {
        var bytes = new byte[buffer.Length];
        DataReader.FromBuffer(buffer).ReadBytes(bytes);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    // Chair state payload: [sleepStatus][hallEffectUpState][modeState] (3 bytes).
    private static ChairStateValue ReadChairState(IBuffer buffer)
    {
        // Needs at least 3 bytes; the read path checks this before calling.
        var reader = DataReader.FromBuffer(buffer);
        bool sleepStatus = reader.ReadByte() != 0;
        bool hallEffectUpState = reader.ReadByte() != 0;
        byte modeState = reader.ReadByte();
        return new ChairStateValue(sleepStatus, hallEffectUpState, modeState);
    }

    // ---- OTA firmware update ----

    /// <summary>
    /// Reads a firmware ZIP and flashes CPU1 (FlamingoB1.bin) and/or CPU2
    /// (Flamingo-Firmware.bin) over BLE via the OTA characteristics.
    /// </summary>
    public async Task StartOtaUpdateAsync(string zipFilePath)
    {
        // Only one update runs at a time. A second call replaces the shown state with an error but
        // leaves the running update going.
        if (_isOtaActive)
        {
            OtaState = new OtaState.Error("An update is already in progress.");
            return;
        }
        _isOtaActive = true;
        // These are stopped so no periodic GATT reads run during the firmware transfer; the
        // finally below restarts them if the link is still up when the update ends.
        StopHeartbeat();
        StopCountdownPolling();

        try
        {
            OtaState = new OtaState.Preparing("CPU1 (STM32)");

            byte[]? stm32Data = null;
            byte[]? esp32Data = null;

            try
            {
                using var zip = ZipFile.OpenRead(zipFilePath);
                foreach (var entry in zip.Entries)
                {
                    // Files are matched by name alone, in any folder of the ZIP and
                    // case-insensitively. When a name appears twice, the later entry wins.
                    var name = System.IO.Path.GetFileName(entry.FullName);
                    if (string.Equals(name, OtaStm32Filename, StringComparison.OrdinalIgnoreCase))
                        stm32Data = ReadEntry(entry);
                    else if (string.Equals(name, OtaEsp32Filename, StringComparison.OrdinalIgnoreCase))
                        esp32Data = ReadEntry(entry);
                }
            }
            catch (Exception ex)
            {
                OtaState = new OtaState.Error("Couldn't read ZIP: " + ex.Message);
                return;
            }

            if (stm32Data is null && esp32Data is null)
            {
                OtaState = new OtaState.Error(
                    $"No firmware files in ZIP. Expected {OtaStm32Filename} and/or {OtaEsp32Filename}.");
                return;
            }

            // CPU1 (STM32) first, then CPU2 (ESP32).
            _otaEsp32Pending = esp32Data;

            // STM32 uses the V2 characteristics and waits for the flash to commit. ESP32 uses V1
            // and has no wait stage.
            if (stm32Data is not null)
            {
                if (!await BeginAndTransferAsync(stm32Data, BleUuids.OtaV2Begin, BleUuids.OtaV2Data, "CPU1 (STM32)"))
                {
                    OtaState = new OtaState.Error("STM32 transfer failed.");
                    return;
                }

                // Hand off to status polling until the STM32 reports the flash complete
                OtaState = new OtaState.Flashing("CPU1 (STM32)", 0, 0, "Waiting for flash…");
                StartOtaStatusPolling();
                // The cap is 30 minutes; the 500 ms status poll sets the completion flag.
                var completed = await WaitForStm32FlashAsync(TimeSpan.FromMinutes(30));
                StopOtaStatusPolling();

                if (!completed)
                {
                    OtaState = new OtaState.Error("STM32 flash timed out (>30 minutes).");
                    return;
                }
            }

            // ESP32 — after the STM32 completed, or directly for an ESP32-only update.
            if (_otaEsp32Pending is not null)
            {
                if (!await BeginAndTransferAsync(_otaEsp32Pending, BleUuids.OtaV1Begin, BleUuids.OtaV1Data, "CPU2 (ESP32)"))
                {
                    OtaState = new OtaState.Error("ESP32 transfer failed.");
                    return;
                }
            }

            OtaState = new OtaState.Success();
            // This is awaited, so _isOtaActive stays true until the post-update reconnect finishes
            // or hands off to the drop path.
            await ScheduleOtaReconnectAsync();
        }
        catch (Exception ex)
        {
            OtaState = new OtaState.Error("Update failed: " + ex.Message);
        }
        finally
        {
            // This runs on every exit, including the early returns above. When the update failed
            // with the link still up, the polling stopped for the transfer starts again.
            _isOtaActive = false;
            _otaEsp32Pending = null;
            if (IsBleConnectedState(State))
            {
                StartHeartbeat();
                if (LastAutoModeRaw == 1) StartCountdownPolling();
            }
        }
    }

    public void ResetOtaState()
    {
        // Ignored mid-update, so a running update's progress cannot be cleared.
        if (_isOtaActive) return;
        OtaState = new OtaState.Idle();
    }

    private static byte[] ReadEntry(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var ms = new System.IO.MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Begin writes the length as a little-endian uint32, then sends data in sequential 250-byte
    /// writes, each awaited. 1000 bytes take 4 writes; 1001 take 5, the last carrying 1 byte. Empty
    /// firmware sends length 0 and no chunks. Progress is a 0..1 fraction.
    /// </summary>
    private async Task<bool> BeginAndTransferAsync(byte[] firmware, Guid beginUuid, Guid dataUuid, string cpu)
    {
        OtaState = new OtaState.Preparing(cpu);

        // Begin: write total byte count as little-endian uint32
        if (!await WriteUInt32LEAsync(beginUuid, (uint)firmware.Length))
            return false;

        OtaState = new OtaState.Transferring(cpu, 0);

        int offset = 0;
        while (offset < firmware.Length)
        {
            int chunkEnd = Math.Min(offset + OtaChunkSize, firmware.Length);
            var chunk = new byte[chunkEnd - offset];
            Array.Copy(firmware, offset, chunk, 0, chunkEnd - offset);

            if (!await WriteRawAsync(dataUuid, chunk))
                return false;

            offset = chunkEnd;
            OtaState = new OtaState.Transferring(cpu, (double)offset / firmware.Length);
        }

        return true;
    }

    private void StartOtaStatusPolling()
    {
        // Any earlier poll timer is stopped before a new one starts.
        StopOtaStatusPolling();
        _otaStatusPollTimer = _dispatcher!.CreateTimer();
        _otaStatusPollTimer.Interval = TimeSpan.FromMilliseconds(500);
        _otaStatusPollTimer.Tick += OnOtaStatusTick;
        _otaStatusPollTimer.Start();
    }

    private void StopOtaStatusPolling()
    {
        if (_otaStatusPollTimer is null) return;
        _otaStatusPollTimer.Stop();
        _otaStatusPollTimer = null;
    }

    private async void OnOtaStatusTick(DispatcherQueueTimer sender, object args)
    {
        try
        {
            var bytes = await ReadRawAsync(BleUuids.OtaV2Status);
            // The payload is three uint32 values at offsets 0, 4 and 8, read in host byte order.
            // Shorter payloads and unlisted states leave OtaState unchanged.
            if (bytes is null || bytes.Length < 12) return;

            uint state   = BitConverter.ToUInt32(bytes, 0);
            uint percent = BitConverter.ToUInt32(bytes, 4);
            uint total   = BitConverter.ToUInt32(bytes, 8);

            // OTA status states:
            //   4 with a non-zero percent — flash committed
            //   4 with zero percent       — preparing flash
            //   9                         — transfer to the core in flight
            //   11 / 13                   — writing to flash
            if (state == 4 && percent > 0)
            {
                // Flash committed — exit polling cleanly.
                _otaStm32FlashComplete = true;
            }
            else if (state == 9)
            {
                OtaState = new OtaState.Flashing("CPU1 (STM32)", (int)percent, (int)total, "Transmitting to CORE0");
            }
            else if (state == 11 || state == 13)
            {
                OtaState = new OtaState.Flashing("CPU1 (STM32)", (int)percent, (int)total, "Writing to flash");
            }
            else if (state == 4 && percent == 0)
            {
                OtaState = new OtaState.Flashing("CPU1 (STM32)", 0, (int)total, "Preparing flash…");
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The flag is reset first, so a completion from an earlier run does not count.
    /// </summary>
    private async Task<bool> WaitForStm32FlashAsync(TimeSpan timeout)
    {
        _otaStm32FlashComplete = false;
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (_otaStm32FlashComplete) return true;
            await Task.Delay(TimeSpan.FromMilliseconds(250));
        }
        return false;
    }

    private async Task ScheduleOtaReconnectAsync()
    {
        // The chair restarts after the update — reconnect in the background.
        if (_device is null) return;
        // The address is captured before ConnectInternalAsync disposes _device. OtaUpdating makes
        // disconnects during the chair's reboot ignored. The sequence is an 8 s wait, then
        // attempts at about 2 s spacing for 30 s.
        ulong address = _device.BluetoothAddress;
        State = ChairConnectionState.OtaUpdating;
        // Wait for chair to reset and re-advertise
        await Task.Delay(TimeSpan.FromSeconds(8));
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            if (await ConnectInternalAsync(address)) return;
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        // When an address is remembered, this falls back to the five-step backoff, about 30 s
        // more.
        HandleBleDrop();
    }
}
