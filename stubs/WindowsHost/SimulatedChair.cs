// Stand-in for the chair itself: a simulated device behind the Bluetooth stand-in. It advertises
// its name while a watcher runs, exposes the GATT services of Models/BleUuids.cs, keeps what is
// written, answers reads from its own state and notifies subscribers. Switched off, it goes
// silent: no advertising, reads and writes fail, and connected devices report Disconnected.
using System.Buffers.Binary;
using System.Text;
using PelteRel.Models;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth;

public sealed class SimulatedChair : IDisposable
{
    internal static readonly (Guid Service, Guid[] Characteristics)[] ServiceLayout =
    [
        (BleUuids.ChairService, [BleUuids.AutoPeriod, BleUuids.AutoMode, BleUuids.ChairStateEvent, BleUuids.ChairToggle,
            BleUuids.SendEvents, BleUuids.ChairState, BleUuids.AutoModeSelector, BleUuids.TimeToNextTransition]),
        (BleUuids.WifiService, [BleUuids.WifiEnable, BleUuids.WifiSSID, BleUuids.WifiPassword, BleUuids.WifiStatus,
            BleUuids.WifiCommand, BleUuids.WifiSSIDSingle, BleUuids.WifiSSIDListCounter]),
        (BleUuids.ConfigurationService, [BleUuids.SerialNumber, BleUuids.UserName]),
        (BleUuids.EngineeringService, [BleUuids.TzInfo, BleUuids.LeftMotorSound, BleUuids.RightMotorSound,
            BleUuids.LeftOdometer, BleUuids.RightOdometer]),
        (BleUuids.DeviceInformationService, [BleUuids.FirmwareRevision, BleUuids.SoftwareRevision]),
        (BleUuids.OtaService, [BleUuids.OtaV2Begin, BleUuids.OtaV2Data, BleUuids.OtaV2Status, BleUuids.OtaV1Begin,
            BleUuids.OtaV1Data]),
    ];

    private const byte ModeManual = 0;
    private const byte ModeAuto = 1;
    private const byte ModeAsleep = 3;
    // The STM32 image is flashed in pages of this many bytes, one page per status read.
    private const int FlashPageSize = 256;

    private static readonly object AirGate = new();
    private static readonly List<SimulatedChair> Chairs = [];
    private static readonly List<BluetoothLEAdvertisementWatcher> Watchers = [];
    private static readonly Timer Advertiser = new(_ => Advertise(), null, 100, 100);

    private readonly object _gate = new();
    private readonly Dictionary<Guid, byte[]> _values = new();
    private readonly List<(string Ssid, string Password)> _networks = [];
    private readonly List<BluetoothLEDevice> _devices = [];
    private readonly List<GattCharacteristic> _subscribers = [];
    // Notifications leave one at a time, in order, off the writer's thread.
    private Task _radio = Task.CompletedTask;
    private bool _leftLegUp;
    private bool _rightLegUp;
    private byte _mode = ModeManual;
    private DateTime _autoStartedAt;
    private int _selectedNetwork;
    private bool _isOn = true;
    private readonly OtaImage _otaV1 = new();
    private readonly OtaImage _otaV2 = new();
    private int _flashStep;

    public SimulatedChair(ulong address, string name)
    {
        Address = address;
        Name = name;
        this[BleUuids.AutoMode] = [0];
        this[BleUuids.AutoModeSelector] = [0];
        this[BleUuids.AutoPeriod] = UInt32(1800);
        this[BleUuids.WifiStatus] = [1];
        this[BleUuids.LeftMotorSound] = [35];
        this[BleUuids.RightMotorSound] = [35];
        this[BleUuids.LeftOdometer] = UInt32(0);
        this[BleUuids.RightOdometer] = UInt32(0);
        lock (AirGate) Chairs.Add(this);
    }

    public ulong Address { get; }
    public string Name { get; }

    /// <summary>The stored value of a characteristic, as the chair would answer a plain read.</summary>
    public byte[] this[Guid uuid]
    {
        get { lock (_gate) return _values.TryGetValue(uuid, out var v) ? (byte[])v.Clone() : []; }
        set { lock (_gate) _values[uuid] = (byte[])value.Clone(); }
    }

    public string ReadString(Guid uuid) => Encoding.UTF8.GetString(this[uuid]);

    public byte[] ReceivedFirmwareV1 { get { lock (_gate) return _otaV1.Received.ToArray(); } }
    public byte[] ReceivedFirmwareV2 { get { lock (_gate) return _otaV2.Received.ToArray(); } }

    public bool IsOn
    {
        get { lock (_gate) return _isOn; }
        set
        {
            List<BluetoothLEDevice> dropped;
            lock (_gate)
            {
                if (_isOn == value) return;
                _isOn = value;
                // Switching back on raises no ConnectionStatusChanged, yet devices not disposed
                // read Connected again at once, since ConnectionStatus follows IsOn; Windows
                // raises the event when a device reconnects.
                if (value) return;
                // A restarted chair starts a fresh link: old subscriptions are gone.
                _subscribers.Clear();
                dropped = [.. _devices];
                _devices.Clear();
            }
            foreach (var device in dropped) Send(device.RaiseConnectionStatusChanged);
        }
    }

    public void AddNetwork(string ssid, string password)
    {
        lock (_gate) _networks.Add((ssid, password));
    }

    /// <summary>The chair's Wi-Fi link changes by itself, for example when the router goes down.</summary>
    public void SetWifiStatus(byte status)
    {
        lock (_gate) _values[BleUuids.WifiStatus] = [status];
        Notify(BleUuids.WifiStatus, [status]);
    }

    /// <summary>The chair rests: auto mode stops and the state reports mode 3.</summary>
    public void PutToSleep()
    {
        lock (_gate)
        {
            _values[BleUuids.AutoMode] = [0];
            _mode = ModeAsleep;
        }
        NotifyState();
    }

    internal static SimulatedChair? Find(ulong address)
    {
        lock (AirGate) return Chairs.FirstOrDefault(c => c.Address == address);
    }

    internal static void Listen(BluetoothLEAdvertisementWatcher watcher)
    {
        lock (AirGate) if (!Watchers.Contains(watcher)) Watchers.Add(watcher);
    }

    internal static void StopListening(BluetoothLEAdvertisementWatcher watcher)
    {
        lock (AirGate) Watchers.Remove(watcher);
    }

    private static void Advertise()
    {
        List<SimulatedChair> chairs;
        List<BluetoothLEAdvertisementWatcher> watchers;
        lock (AirGate)
        {
            chairs = Chairs.Where(c => c.IsOn).ToList();
            watchers = [.. Watchers];
        }
        foreach (var watcher in watchers)
            foreach (var chair in chairs)
                watcher.Deliver(chair.Address, chair.Name);
    }

    internal void Attach(BluetoothLEDevice device)
    {
        lock (_gate) if (!_devices.Contains(device)) _devices.Add(device);
    }

    internal void Subscribe(GattCharacteristic characteristic)
    {
        lock (_gate) if (!_subscribers.Contains(characteristic)) _subscribers.Add(characteristic);
    }

    /// <summary>Answers a read from the chair's state; null when the chair is off.</summary>
    internal byte[]? Read(Guid uuid)
    {
        lock (_gate)
        {
            if (!_isOn) return null;
            if (uuid == BleUuids.ChairState) return StateBytes();
            if (uuid == BleUuids.WifiSSIDListCounter) return [(byte)_networks.Count];
            if (uuid == BleUuids.WifiSSIDSingle)
                return _selectedNetwork < _networks.Count ? Encoding.UTF8.GetBytes(_networks[_selectedNetwork].Ssid) : [];
            if (uuid == BleUuids.TimeToNextTransition) return Float32(SecondsToNextTransition());
            if (uuid == BleUuids.OtaV2Status) return NextFlashStatus();
            return _values.TryGetValue(uuid, out var v) ? (byte[])v.Clone() : [];
        }
    }

    /// <summary>Does what a write asks; false when the chair is off.</summary>
    internal bool Write(Guid uuid, byte[] value)
    {
        var notifications = new List<(Guid, byte[])>();
        lock (_gate)
        {
            if (!_isOn) return false;
            if (uuid == BleUuids.ChairToggle && value.Length > 0)
            {
                if (value[0] == 0) _leftLegUp = !_leftLegUp;
                else if (value[0] == 1) _rightLegUp = !_rightLegUp;
                notifications.Add((BleUuids.ChairState, StateBytes()));
            }
            else if (uuid == BleUuids.AutoMode && value.Length > 0)
            {
                _values[uuid] = [value[0]];
                bool on = value[0] == 1;
                if (on) _autoStartedAt = DateTime.UtcNow;
                // Any auto-mode write wakes a sleeping chair.
                byte mode = on ? ModeAuto : ModeManual;
                if (_mode != mode)
                {
                    _mode = mode;
                    notifications.Add((BleUuids.ChairState, StateBytes()));
                }
            }
            else if (uuid == BleUuids.AutoPeriod)
            {
                _values[uuid] = (byte[])value.Clone();
                notifications.Add((uuid, (byte[])value.Clone()));
            }
            else if (uuid == BleUuids.WifiSSIDListCounter && value.Length > 0)
            {
                if (value[0] >= _networks.Count) return false;
                _selectedNetwork = value[0];
            }
            else if (uuid == BleUuids.WifiEnable && value.Length > 0 && value[0] == 1)
            {
                byte status = JoinStatus();
                _values[BleUuids.WifiStatus] = [status];
                notifications.Add((BleUuids.WifiStatus, [status]));
            }
            else if (uuid == BleUuids.SendEvents && value.Length > 0 && value[0] == 1)
            {
                // Events are switched on: the chair reports where it stands now.
                notifications.Add((BleUuids.ChairState, StateBytes()));
            }
            else if (uuid == BleUuids.OtaV1Begin || uuid == BleUuids.OtaV2Begin)
            {
                var image = uuid == BleUuids.OtaV1Begin ? _otaV1 : _otaV2;
                image.Begin(BinaryPrimitives.ReadUInt32LittleEndian(value));
                if (image == _otaV2) _flashStep = 0;
            }
            else if (uuid == BleUuids.OtaV1Data || uuid == BleUuids.OtaV2Data)
            {
                var image = uuid == BleUuids.OtaV1Data ? _otaV1 : _otaV2;
                if (!image.Append(value)) return false;
            }
            else
            {
                _values[uuid] = (byte[])value.Clone();
            }
        }
        foreach (var (target, bytes) in notifications) Notify(target, bytes);
        return true;
    }

    private byte JoinStatus()
    {
        var ssid = _values.TryGetValue(BleUuids.WifiSSID, out var s) ? Encoding.UTF8.GetString(s) : string.Empty;
        var password = _values.TryGetValue(BleUuids.WifiPassword, out var p) ? Encoding.UTF8.GetString(p) : string.Empty;
        var network = _networks.FirstOrDefault(n => n.Ssid == ssid);
        if (network.Ssid is null) return 6;          // network not found
        return network.Password == password ? (byte)4 : (byte)7;
    }

    private double SecondsToNextTransition()
    {
        if (!_values.TryGetValue(BleUuids.AutoMode, out var auto) || auto[0] != 1) return 0;
        uint period = BinaryPrimitives.ReadUInt32LittleEndian(_values[BleUuids.AutoPeriod]);
        if (period == 0) return 0;
        double elapsed = (DateTime.UtcNow - _autoStartedAt).TotalSeconds;
        return period - elapsed % period;
    }

    /// <summary>
    /// Status of the STM32 flash: nothing until a whole V2 image has arrived, then one step per
    /// read: transfer to the core (9), each page written (11), and committed (4 with 100 percent).
    /// </summary>
    private byte[] NextFlashStatus()
    {
        if (!_otaV2.IsComplete) return Status(0, 0, 0);
        uint pages = (uint)Math.Max(1, (_otaV2.Received.Count + FlashPageSize - 1) / FlashPageSize);
        int step = _flashStep++;
        if (step == 0) return Status(9, 100, pages);
        if (step <= pages) return Status(11, (uint)step, pages);
        return Status(4, 100, pages);

        static byte[] Status(uint state, uint percentOrPage, uint total)
        {
            var bytes = new byte[12];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, state);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), percentOrPage);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), total);
            return bytes;
        }
    }

    private byte[] StateBytes() => [_leftLegUp ? (byte)1 : (byte)0, _rightLegUp ? (byte)1 : (byte)0, _mode];

    private void NotifyState()
    {
        byte[] state;
        lock (_gate) state = StateBytes();
        Notify(BleUuids.ChairState, state);
    }

    private void Notify(Guid uuid, byte[] value)
    {
        List<GattCharacteristic> targets;
        lock (_gate) targets = _subscribers.Where(c => c.Uuid == uuid && c.IsLive).ToList();
        foreach (var characteristic in targets) Send(() => characteristic.RaiseValueChanged(value));
    }

    private void Send(Action delivery)
    {
        lock (_gate) _radio = _radio.ContinueWith(_ => delivery(), TaskScheduler.Default);
    }

    private static byte[] UInt32(uint value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        return bytes;
    }

    private static byte[] Float32(double value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(bytes, (float)value);
        return bytes;
    }

    public void Dispose()
    {
        IsOn = false;
        lock (AirGate) Chairs.Remove(this);
    }

    /// <summary>A firmware image being received: the announced length, then the chunks.</summary>
    private sealed class OtaImage
    {
        private uint _expected;

        public List<byte> Received { get; } = [];

        public bool IsComplete => _expected > 0 && Received.Count == _expected;

        public void Begin(uint length)
        {
            _expected = length;
            Received.Clear();
        }

        public bool Append(byte[] chunk)
        {
            if (Received.Count + chunk.Length > _expected) return false;
            Received.AddRange(chunk);
            return true;
        }
    }
}
