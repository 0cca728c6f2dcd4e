/*
 * Lets the user pick a Wi-Fi network found by BluetoothManager, type its password and hand both to
 * the manager to apply. The list binds directly to the manager's AvailableNetworks, and collection
 * or scan-state events are queued to the UI thread to switch between the loading panel, list,
 * empty hint and error line. A scan starts on load only when there are no results and none is
 * running, and handlers are removed on unload. Connect is enabled only with a selected network, a
 * non-empty password and no scan running.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Specialized;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelteRel.Services;

namespace PelteRel.Views;

public sealed partial class WifiSetupView : UserControl
{
    /// <summary>
    /// Null until a network is clicked; Refresh resets it.
    /// </summary>
    string? _selectedSsid;

    public WifiSetupView()
    {
        InitializeComponent();

        var manager = BluetoothManager.Instance;
        NetworkList.ItemsSource = manager.AvailableNetworks;
        manager.AvailableNetworks.CollectionChanged += OnNetworksChanged;
        manager.WifiScanStateChanged += OnScanStateChanged;

        // When setup is mandatory, Cancel is hidden so the view offers no way out.
        CancelButton.Visibility = manager.IsWifiSetupMandatory ? Visibility.Collapsed : Visibility.Visible;

        // Unsubscribing keeps the long-lived manager's events from holding this view after it
        // leaves the tree.
        Unloaded += (_, _) =>
        {
            manager.AvailableNetworks.CollectionChanged -= OnNetworksChanged;
            manager.WifiScanStateChanged -= OnScanStateChanged;
        };

        Loaded += async (_, _) =>
        {
            // Sets the panels from current state first, since the events only report later
            // changes.
            UpdateScanStateUi();
            if (manager.AvailableNetworks.Count == 0 && !manager.IsScanningNetworks)
            {
                await manager.ScanNetworksAsync();
            }
        };
    }

    private void OnScanStateChanged(object? sender, EventArgs e)
    {
        // Both events may arrive off the UI thread, so the update is queued to this control's
        // dispatcher.
        DispatcherQueue.TryEnqueue(UpdateScanStateUi);
    }

    private void OnNetworksChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(UpdateScanStateUi);
    }

    private void UpdateScanStateUi()
    {
        var manager = BluetoothManager.Instance;
        bool scanning = manager.IsScanningNetworks;
        bool hasResults = manager.AvailableNetworks.Count > 0;

        // Exactly one of loading panel, list and empty hint is visible: loading while scanning,
        // otherwise list or hint by whether results exist.
        LoadingPanel.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
        NetworkList.Visibility = !scanning && hasResults ? Visibility.Visible : Visibility.Collapsed;
        EmptyHint.Visibility = !scanning && !hasResults ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.IsEnabled = !scanning;

        var error = manager.WifiErrorMessage;
        if (string.IsNullOrEmpty(error))
        {
            ErrorLine.Visibility = Visibility.Collapsed;
            ErrorLine.Text = string.Empty;
        }
        else
        {
            ErrorLine.Text = error;
            ErrorLine.Visibility = Visibility.Visible;
        }
    }

    private async void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        // Selection and password are cleared so an entry from before the rescan cannot be sent.
        _selectedSsid = null;
        PasswordBox.Password = string.Empty;
        PasswordPanel.Visibility = Visibility.Collapsed;
        ConnectButton.IsEnabled = false;

        BluetoothManager.Instance.DismissWifiError();
        await BluetoothManager.Instance.ScanNetworksAsync();
    }

    private void OnNetworkClicked(object sender, ItemClickEventArgs e)
    {
        // Items are expected to be SSID strings; anything else is ignored.
        if (e.ClickedItem is not string ssid)
        {
            return;
        }

        _selectedSsid = ssid;
        PasswordLabel.Text = "Password for \"" + ssid + "\"";
        PasswordPanel.Visibility = Visibility.Visible;
        // The password clears on each selection, so Connect stays disabled until one is typed for
        // the new network.
        PasswordBox.Password = string.Empty;
        UpdateConnectButton();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        UpdateConnectButton();
    }

    private void UpdateConnectButton()
    {
        ConnectButton.IsEnabled = _selectedSsid is not null
            && !string.IsNullOrEmpty(PasswordBox.Password)
            && !BluetoothManager.Instance.IsScanningNetworks;
    }

    private async void OnConnectClicked(object sender, RoutedEventArgs e)
    {
        if (_selectedSsid is null)
        {
            return;
        }

        // An empty password is blocked only by the disabled button, not here.
        await BluetoothManager.Instance.ApplyWifiConfigAsync(_selectedSsid, PasswordBox.Password);
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        // Any shown error is dismissed before cancelling.
        BluetoothManager.Instance.DismissWifiError();
        BluetoothManager.Instance.CancelWifiSetup();
    }
}
