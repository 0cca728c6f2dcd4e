/*
 * Lets the user ask for a Bluetooth wake: clicking shows a hint and disables the button while
 * BluetoothManager.Instance.WakeAsync runs, then re-enables it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelteRel.Services;

namespace PelteRel.Views;

public sealed partial class SleepingView : UserControl
{
    public SleepingView()
    {
        this.InitializeComponent();
    }

    private async void OnWakeClicked(object sender, RoutedEventArgs e)
    {
        WakeAttemptedHint.Visibility = Visibility.Visible;
        WakeButton.IsEnabled = false;
        await BluetoothManager.Instance.WakeAsync();
        WakeButton.IsEnabled = true;
    }
}
