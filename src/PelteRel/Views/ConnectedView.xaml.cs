/*
 * Shows the connected-state screen: a version label, a tab bar that switches between controls,
 * settings and analytics views, a WiFi grace countdown banner and a sleeping pane. The banner and
 * pane follow the BluetoothManager singleton. The constructor subscribes to the singleton's change
 * events, each handler re-dispatches its update to the UI thread, and the subscriptions are
 * removed on Unloaded. Selecting a tab records the choice, swaps a fresh tab instance into
 * TabContentHost, and then restyles the bar from that recorded choice. The disconnect button
 * passes straight to the manager.
 */
using PelteRel.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelteRel.Views
{
    public sealed partial class ConnectedView : UserControl
    {
        private enum Tab { Controls, Settings, Analytics }

        /// <summary>
        /// Last tab picked by SelectTab, read by UpdateTabBarStyling to decide which tab is
        /// highlighted.
        /// </summary>
        private Tab _selectedTab;

        public ConnectedView()
        {
            InitializeComponent();
            try
            {
                var version = Windows.ApplicationModel.Package.Current.Id.Version;
                VersionText.Text = $"PelteRel V{version.Major}.{version.Minor}.{version.Build}";
            }
            catch
            {
                // Any exception from the package lookup, for example when the app runs without
                // package identity, leaves only the app name.
                VersionText.Text = "PelteRel";
            }

            var manager = BluetoothManager.Instance;
            manager.WifiGraceChanged += OnWifiGraceChanged;
            manager.ChairIsAsleepChanged += OnChairIsAsleepChanged;
            // Applies the manager's current state at creation, because the handlers only respond
            // to later change events.
            UpdateGraceBanner();
            UpdateSleepVisibility();
            SelectTab(Tab.Controls);

            // Detaches from the long-lived singleton so it no longer holds this view or calls into
            // it after the view leaves the tree.
            Unloaded += (_, _) =>
            {
                manager.WifiGraceChanged -= OnWifiGraceChanged;
                manager.ChairIsAsleepChanged -= OnChairIsAsleepChanged;
            };
        }

        private void OnControlsTabClicked(object sender, RoutedEventArgs e) => SelectTab(Tab.Controls);
        private void OnSettingsTabClicked(object sender, RoutedEventArgs e) => SelectTab(Tab.Settings);
        private void OnAnalyticsTabClicked(object sender, RoutedEventArgs e) => SelectTab(Tab.Analytics);

        private void SelectTab(Tab tab)
        {
            _selectedTab = tab;
            // A new tab control is built on every selection, so a re-selected tab starts fresh.
            // Any value other than Settings or Analytics falls back to Controls.
            UserControl content = tab switch
            {
                Tab.Settings => new SettingsTab(),
                Tab.Analytics => new AnalyticsTab(),
                _ => new ControlsTab()
            };
            // Clearing first keeps exactly one tab in the host.
            TabContentHost.Children.Clear();
            TabContentHost.Children.Add(content);
            UpdateTabBarStyling();
        }

        private void UpdateTabBarStyling()
        {
            // Takes the first accent resource found, trying two brush keys and then a Color key.
            // If none exists, it falls back to opaque light blue (R102 G170 B255).
            var accent = TryGetBrush("AccentFillColorDefaultBrush")
                      ?? TryGetBrush("SystemAccentColorLight2Brush")
                      ?? AccentFromColorResource("SystemAccentColor")
                      ?? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 102, 170, 255));
            // Unselected tabs get white at alpha 176, about 69% opaque.
            var muted = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(176, 255, 255, 255));

            StyleTab(
                _selectedTab == Tab.Controls,
                brush => ControlsTabIcon.Foreground = brush,
                ControlsTabLabel,
                accent,
                muted);
            StyleTab(
                _selectedTab == Tab.Settings,
                brush => SettingsTabIcon.Foreground = brush,
                SettingsTabLabel,
                accent,
                muted);
            StyleTab(
                _selectedTab == Tab.Analytics,
                brush => AnalyticsTabIcon.Foreground = brush,
                AnalyticsTabLabel,
                accent,
                muted);
        }

        private static Microsoft.UI.Xaml.Media.Brush? TryGetBrush(string key)
        {
            // Returns null when the key is absent or holds something other than a Brush.
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var value) &&
                value is Microsoft.UI.Xaml.Media.Brush brush)
                return brush;
            return null;
        }

        private static Microsoft.UI.Xaml.Media.Brush? AccentFromColorResource(string key)
        {
            // A Color resource is not a brush, so the color is wrapped in a new SolidColorBrush.
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var value) &&
                value is Windows.UI.Color color)
                return new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
            return null;
        }

        private static void StyleTab(
            bool selected,
            Action<Microsoft.UI.Xaml.Media.Brush> setIconForeground,
            TextBlock label,
            Microsoft.UI.Xaml.Media.Brush accent,
            Microsoft.UI.Xaml.Media.Brush muted)
        {
            // The selected tab gets the accent brush and SemiBold weight, and the others get the
            // muted brush and Normal weight.
            var brush = selected ? accent : muted;
            setIconForeground(brush);
            label.Foreground = brush;
            label.FontWeight = selected ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
        }

        private void OnDisconnectClicked(object sender, RoutedEventArgs e)
        {
            BluetoothManager.Instance.Disconnect();
        }

        private void OnWifiGraceChanged(object? sender, EventArgs e)
        {
            // Queues the update onto this control's UI thread, whichever thread raised the event.
            DispatcherQueue.TryEnqueue(UpdateGraceBanner);
        }

        private void UpdateGraceBanner()
        {
            var remaining = BluetoothManager.Instance.WifiOfflineRemainingSeconds;
            // A null remaining time means no grace period is running, so the banner is hidden.
            if (remaining is null)
            {
                WifiGraceBanner.Visibility = Visibility.Collapsed;
                return;
            }

            var remainingSpan = TimeSpan.FromSeconds(remaining.Value);
            // For example, 125 seconds shows as "2:05 left".
            WifiGraceText.Text = $"WiFi offline — reconnecting ({remainingSpan:m\\:ss} left)";
            WifiGraceBanner.Visibility = Visibility.Visible;
        }

        private void OnChairIsAsleepChanged(object? sender, EventArgs e)
        {
            DispatcherQueue.TryEnqueue(UpdateSleepVisibility);
        }

        private void UpdateSleepVisibility()
        {
            var isAsleep = BluetoothManager.Instance.ChairIsAsleep;
            // The tab content and the sleeping pane are never visible together, since each takes
            // the opposite visibility.
            TabContentHost.Visibility = isAsleep ? Visibility.Collapsed : Visibility.Visible;
            SleepingPane.Visibility = isAsleep ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
