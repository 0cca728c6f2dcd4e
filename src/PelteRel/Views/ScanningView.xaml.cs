/*
 * Lists the Bluetooth manager's found devices live, shows an empty hint while that shared
 * collection has no items, starts a scan on load when disconnected, and connects to a clicked
 * device. The constructor subscribes to the collection's changes, and the Unloaded handler removes
 * that subscription.
 */
using System;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Markup;
using WinRT;
using System.Collections.Specialized;
using PelteRel.Services;
using PelteRel.Models;

namespace PelteRel.Views;

public sealed partial class ScanningView : UserControl
{
    public ScanningView()
    {
        InitializeComponent();

        var manager = BluetoothManager.Instance;

        // Live-bind to the ObservableCollection - new devices appear automatically
        DeviceList.ItemsSource = manager.FoundDevices;

        // Update the empty hint when devices come or go
        manager.FoundDevices.CollectionChanged += OnFoundDevicesChanged;
        // CollectionChanged fires only on later changes, so this sets the hint once for devices
        // already in the collection.
        UpdateEmptyHint();

        Loaded += (_, _) =>
        {
            // Scanning starts only from Disconnected, so reloading the view while scanning or
            // connected leaves the manager's state alone.
            if (manager.State == ChairConnectionState.Disconnected)
                manager.StartScanning();
        };

        Unloaded += (_, _) =>
        {
            // Detaching keeps the shared collection from calling into this view after it unloads.
            manager.FoundDevices.CollectionChanged -= OnFoundDevicesChanged;
        };
    }

    private void OnFoundDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateEmptyHint();
    }

    private void UpdateEmptyHint()
    {
        EmptyHint.Visibility = BluetoothManager.Instance.FoundDevices.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void OnDeviceClicked(object sender, ItemClickEventArgs e)
    {
        // Clicked items that are not ChairAdvertisement are ignored.
        if (e.ClickedItem is not ChairAdvertisement device) return;
        await BluetoothManager.Instance.ConnectAsync(device.BluetoothAddress);
    }
}
