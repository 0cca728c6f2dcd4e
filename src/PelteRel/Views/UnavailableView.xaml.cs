/*
 * Offers a retry that restarts Bluetooth scanning through BluetoothManager.Instance.StartScanning;
 * the view keeps no state of its own.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelteRel.Services;

namespace PelteRel.Views;

public sealed partial class UnavailableView : UserControl
{
    public UnavailableView()
    {
        this.InitializeComponent();
    }

    private void OnRetryClicked(object sender, RoutedEventArgs e)
    {
        BluetoothManager.Instance.StartScanning();
    }
}
