using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.UI.Dispatching;
using PelteRel.Models;
using PelteRel.Services;
using Windows.Devices.Bluetooth;
using Xunit;

// The services are singletons that live for the whole run, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelteRel.Tests;

/// <summary>
/// The UI thread of the tests: the singletons are first touched here, as App.OnLaunched touches
/// them on the WinUI thread, and the tests call them here as the views do.
/// </summary>
internal static class Ui
{
    private static readonly DispatcherQueue Queue = DispatcherQueueController.CreateOnDedicatedThread().DispatcherQueue;

    /// <summary>The port the analytics server stand-in listens on; the repository is pointed there.</summary>
    public static readonly int AnalyticsPort = FreePort();

    static Ui()
    {
        Environment.SetEnvironmentVariable("PELTEREL_ANALYTICS_URL", $"http://127.0.0.1:{AnalyticsPort}/graphql");
        Call(() => AnalyticsService.Instance).GetAwaiter().GetResult();
    }

    public static BluetoothManager Ble => BluetoothManager.Instance;

    public static Task<T> Call<T>(Func<T> work) => CallAsync(() => Task.FromResult(work()));

    public static Task Do(Action work) => Call(() => { work(); return true; });

    public static Task<T> CallAsync<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Queue.TryEnqueue(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    /// <summary>Waits, reading on the UI thread, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, string what, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Call(condition))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Timed out waiting for: {what}");
            await Task.Delay(50);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>Each test starts disconnected and leaves no chair behind.</summary>
public abstract class ChairTest : IAsyncLifetime
{
    private static ulong _nextAddress = 0xC0FFEE000001;
    private readonly List<SimulatedChair> _chairs = [];

    internal static BluetoothManager Ble => Ui.Ble;

    internal SimulatedChair NewChair(string serial = "SN-0001", byte wifiStatus = 4, string name = "Zendaren Pro")
    {
        var chair = new SimulatedChair(Interlocked.Increment(ref _nextAddress), name);
        chair[BleUuids.SerialNumber] = Encoding.UTF8.GetBytes(serial);
        chair[BleUuids.WifiStatus] = [wifiStatus];
        _chairs.Add(chair);
        return chair;
    }

    internal async Task<SimulatedChair> ConnectedChair(string serial = "SN-0001", byte wifiStatus = 4)
    {
        var chair = NewChair(serial, wifiStatus);
        Assert.True(await Ui.CallAsync(() => Ble.ConnectAsync(chair.Address)));
        return chair;
    }

    internal static Task Until(Func<bool> condition, string what, double seconds = 10) =>
        Ui.Until(condition, what, seconds);

    public async Task InitializeAsync() => await Disconnect();

    public async Task DisposeAsync()
    {
        await Disconnect();
        foreach (var chair in _chairs) chair.Dispose();
        Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher.RadioOn = true;
    }

    private static async Task Disconnect()
    {
        await Ui.Do(() => Ble.Disconnect());
        await Until(() => Ble.State == ChairConnectionState.Disconnected, "disconnected");
    }
}
