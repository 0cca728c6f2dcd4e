using System;
using System.Linq;
using PelteRel.Services;
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using WinRT;
using WinRT.Interop;

namespace PelteRel;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    private MainWindow? _window;
    private TaskbarIcon? _trayIcon;

    public static nint MainWindowHandle { get; private set; }

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        this.InitializeComponent();
        // Every unhandled UI-thread exception is written to the debug output and marked handled, so
        // the app keeps running instead of terminating.
        this.UnhandledException += (_, e) =>
        {
            System.Diagnostics.Debug.WriteLine($"Unhandled UI exception: {e.Exception}");
            e.Handled = true;
        };
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        // Set once at launch; anything that reads it before OnLaunched sees zero.
        MainWindowHandle = WindowNative.GetWindowHandle(_window);
        // The value is discarded; the read only touches the analytics instance at launch.
        _ = AnalyticsService.Instance;

        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "PelteRel",
            Icon = LoadTrayIcon(),
            LeftClickCommand = new RelayCommand(ToggleWindow),
        };
        // The tray icon is built in code rather than placed in a XAML tree, so it is created
        // explicitly here.
        _trayIcon.ForceCreate(true);
    }

    /// <summary>
    /// Loads the tray icon from Assets/AppIconImage.png, scaled down to 32x32 with
    /// high-quality bicubic filtering. Falls back to a letter glyph if the asset can't be loaded.
    /// </summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        // A missing file or any failure while loading or scaling falls through to the letter icon
        // below.
        try
        {
            var assetPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIconImage.png");
            if (System.IO.File.Exists(assetPath))
            {
                using var source = new System.Drawing.Bitmap(assetPath);
                using var target = new System.Drawing.Bitmap(32, 32);
                using (var gfx = System.Drawing.Graphics.FromImage(target))
                {
                    gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // Clearing to transparent keeps any area the source does not cover
                    // see-through.
                    gfx.Clear(System.Drawing.Color.Transparent);
                    gfx.DrawImage(source, 0, 0, 32, 32);
                }
                var iconHandle = target.GetHicon();
                var iconObject = System.Drawing.Icon.FromHandle(iconHandle);
                // Only the clone leaves this method, holding its own copy of the icon; both bitmaps
                // are disposed on return, and the handle GetHicon made is destroyed here.
                var clone = (System.Drawing.Icon)iconObject.Clone();
                DestroyIcon(iconHandle);
                return clone;
            }
        }
        catch (Exception)
        {
        }

        return BuildLetterIcon('M');
    }

    /// <summary>
    /// Final fallback — draws a simple letter glyph onto a transparent 32x32 bitmap. Used only
    /// when the primary asset cannot be loaded.
    /// </summary>
    private static System.Drawing.Icon BuildLetterIcon(char letter)
    {
        var bmp = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.Clear(System.Drawing.Color.Transparent);

            using var font = new System.Drawing.Font("Segoe UI", 20, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            var text = letter.ToString();
            var size = g.MeasureString(text, font);
            // Centres the glyph: for a measured size of 18 by 28 pixels, x = (32 - 18) / 2 = 7 and
            // y = (32 - 28) / 2 = 2.
            var x = (32.0f - size.Width) / 2.0f;
            var y = (32.0f - size.Height) / 2.0f;
            g.DrawString(text, font, brush, x, y);
        }

        var iconHandle = bmp.GetHicon();
        var original = System.Drawing.Icon.FromHandle(iconHandle);
        var clone = (System.Drawing.Icon)original.Clone();
        DestroyIcon(iconHandle);
        return clone;
    }

    // Icon.FromHandle does not take ownership of a GetHicon handle, so it is destroyed explicitly.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    private void ToggleWindow()
    {
        // OnLaunched has not run yet, so there is no window to toggle.
        if (_window is null)
        {
            return;
        }

        if (_window.AppWindow.IsVisible)
        {
            _window.HideWindow();
        }
        else
        {
            _window.ShowNearTaskbar();
        }
    }
}

internal sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action execute;

    public RelayCommand(Action execute)
    {
        this.execute = execute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // CanExecute always returns true, so this event is never raised and handlers need not be
        // stored.
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
