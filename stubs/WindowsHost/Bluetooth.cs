// Stand-in for Windows.Devices.Bluetooth, .Advertisement and .GenericAttributeProfile (WinRT):
// the members BluetoothManager calls, backed by SimulatedChair instead of a radio. Advertisements,
// notifications and connection changes arrive off the caller's thread, as on Windows.
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    /// <summary>
    /// Only Uncached is defined, and the cache mode passed to the methods below is ignored; WinRT
    /// also has Cached.
    /// </summary>
    public enum BluetoothCacheMode
    {
        Uncached,
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedChair _chair;

        private BluetoothLEDevice(SimulatedChair chair) => _chair = chair;

        public ulong BluetoothAddress => _chair.Address;

        internal bool IsDisposed { get; private set; }

        public BluetoothConnectionStatus ConnectionStatus =>
            !IsDisposed && _chair.IsOn ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

        /// <summary>Null for an address no chair has; a chair that is off still gives a device.</summary>
        public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Task.FromResult(SimulatedChair.Find(bluetoothAddress) is { } chair ? new BluetoothLEDevice(chair) : null);

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            if (!_chair.IsOn)
                return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, []));
            _chair.Attach(this);
            var services = SimulatedChair.ServiceLayout
                .Select(s => new GattDeviceService(this, _chair, s.Service, s.Characteristics))
                .ToList();
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, services));
        }

        internal void RaiseConnectionStatusChanged() => ConnectionStatusChanged?.Invoke(this, new object());

        public void Dispose() => IsDisposed = true;
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Active,
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; init; } = string.Empty;
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; init; }
        public BluetoothLEAdvertisement Advertisement { get; init; } = new();
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        /// <summary>Whether this PC's Bluetooth radio is on; Start throws while it is off.</summary>
        public static bool RadioOn { get; set; } = true;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

        public void Start()
        {
            // Throws when the radio is off; the WinRT watcher does not throw here but stops and
            // raises its Stopped event with a radio error.
            if (!RadioOn) throw new InvalidOperationException("The Bluetooth radio is off.");
            SimulatedChair.Listen(this);
        }

        public void Stop() => SimulatedChair.StopListening(this);

        internal void Deliver(ulong address, string name) =>
            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
            {
                BluetoothAddress = address,
                Advertisement = new BluetoothLEAdvertisement { LocalName = name },
            });
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    /// <summary>
    /// Only two of the WinRT statuses exist here, so a failure always reports Unreachable and never
    /// ProtocolError or AccessDenied.
    /// </summary>
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify,
    }

    public sealed record GattDeviceServicesResult(GattCommunicationStatus Status, IReadOnlyList<GattDeviceService> Services);

    public sealed record GattCharacteristicsResult(GattCommunicationStatus Status, IReadOnlyList<GattCharacteristic> Characteristics);

    public sealed record GattReadResult(GattCommunicationStatus Status, IBuffer Value);

    public sealed class GattValueChangedEventArgs(IBuffer characteristicValue)
    {
        public IBuffer CharacteristicValue { get; } = characteristicValue;
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice _device;
        private readonly SimulatedChair _chair;
        private readonly Guid[] _characteristics;
        private bool _disposed;

        internal GattDeviceService(BluetoothLEDevice device, SimulatedChair chair, Guid uuid, Guid[] characteristics)
        {
            _device = device;
            _chair = chair;
            Uuid = uuid;
            _characteristics = characteristics;
        }

        public Guid Uuid { get; }

        /// <summary>A characteristic stops hearing notifications once its service or device is disposed.</summary>
        internal bool IsLive => !_disposed && !_device.IsDisposed;

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            if (!_chair.IsOn || !IsLive)
                return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, []));
            var characteristics = _characteristics.Select(uuid => new GattCharacteristic(this, _chair, uuid)).ToList();
            return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, characteristics));
        }

        public void Dispose() => _disposed = true;
    }

    public sealed class GattCharacteristic
    {
        private readonly GattDeviceService _service;
        private readonly SimulatedChair _chair;

        internal GattCharacteristic(GattDeviceService service, SimulatedChair chair, Guid uuid)
        {
            _service = service;
            _chair = chair;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        internal bool IsLive => _service.IsLive;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            var value = IsLive ? _chair.Read(Uuid) : null;
            return Task.FromResult(value is null
                ? new GattReadResult(GattCommunicationStatus.Unreachable, null!)
                : new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(value)));
        }

        /// <summary>
        /// Accepts only a ByteBuffer, so any other IBuffer fails the cast, while WinRT takes any
        /// IBuffer.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value) =>
            Task.FromResult(IsLive && _chair.Write(Uuid, ((ByteBuffer)value).Bytes)
                ? GattCommunicationStatus.Success
                : GattCommunicationStatus.Unreachable);

        /// <summary>
        /// The descriptor value is ignored: every call subscribes and none unsubscribes, while
        /// WinRT's None value turns notifications off.
        /// </summary>
        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (!IsLive || !_chair.IsOn) return Task.FromResult(GattCommunicationStatus.Unreachable);
            _chair.Subscribe(this);
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        internal void RaiseValueChanged(byte[] value) =>
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
    }
}
