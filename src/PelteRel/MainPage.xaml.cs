/*
 * Shows the view that matches the shared Bluetooth manager's connection state. The page redraws
 * whenever the manager's state or connected chair changes. On load, it tries the last saved chair
 * before falling back to scanning.
 */
using System;
using PelteRel.Models;
using PelteRel.Services;
using PelteRel.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelteRel;

public sealed partial class MainPage : Page
{
    public MainPage()
    {
        this.InitializeComponent();
        var bt = BluetoothManager.Instance;
        bt.StateChanged += OnStateChanged;
        bt.ConnectedChairChanged += OnConnectedChairChanged;
        // Both handlers are detached on unload, so the long-lived singleton stops calling into a
        // page that has gone.
        this.Unloaded += (_, _) =>
        {
            bt.StateChanged -= OnStateChanged;
            bt.ConnectedChairChanged -= OnConnectedChairChanged;
        };

        this.Loaded += async (_, _) =>
        {
            UpdateView();
            // Loading starts connection work only when no chair is in use. A saved address is
            // tried first, and scanning starts if there is none or ConnectAsync returns false.
            if (bt.State is ChairConnectionState.Scanning or ChairConnectionState.Unavailable)
            {
                var last = SettingsStore.LastChairAddress;
                if (last.HasValue)
                {
                    if (await bt.ConnectAsync(last.Value))
                    {
                        return;
                    }
                }

                bt.StartScanning();
            }
        };
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // The redraw is queued onto this page's dispatcher instead of running on the thread that
        // raised the event.
        DispatcherQueue.TryEnqueue(UpdateView);
    }

    private void OnConnectedChairChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(UpdateView);
    }

    private void UpdateView()
    {
        // A fresh view is built on every call, and any state not listed, Scanning included, falls
        // to the scanning view.
        this.StateHost.Content = BluetoothManager.Instance.State switch
        {
            ChairConnectionState.Unavailable => new UnavailableView(),
            ChairConnectionState.Connecting => new ConnectingView(),
            ChairConnectionState.WifiSetup => new WifiSetupView(),
            ChairConnectionState.WifiConnecting => new WifiConnectingView(),
            ChairConnectionState.Ready => new ConnectedView(),
            _ => new ScanningView(),
        };
    }
}
