using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using PelteRel.Services;
using PelteRel.Views;
using Windows.Graphics;

namespace PelteRel;

/// <summary>
/// The app's one window. It lives for the whole run and is shown and hidden from the tray icon, so
/// closing it only hides it.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        AppWindow.Resize(new SizeInt32(400, 640));
        // The terms come first until their current version is accepted; TermsView then opens MainPage.
        RootFrame.Navigate(SettingsStore.HasAcceptedCurrentTerms ? typeof(MainPage) : typeof(TermsView));
        AppWindow.Closing += (_, args) =>
        {
            args.Cancel = true;
            HideWindow();
        };
    }

    public void HideWindow() => AppWindow.Hide();

    /// <summary>Shows the window in the bottom-right corner of its display's work area, above the taskbar.</summary>
    public void ShowNearTaskbar()
    {
        var workArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var size = AppWindow.Size;
        AppWindow.Move(new PointInt32(workArea.X + workArea.Width - size.Width, workArea.Y + workArea.Height - size.Height));
        AppWindow.Show();
        Activate();
    }
}
