// Replacement for H.NotifyIcon.WinUI's TaskbarIcon: a tray icon made in code, with a tooltip, an
// icon and a command run on left click, handed on to the served H.NotifyIcon core (TrayIcon).
using System.Windows.Input;
using H.NotifyIcon.Core;
using H.NotifyIcon.EfficiencyMode;

namespace H.NotifyIcon;

public sealed class TaskbarIcon : IDisposable
{
    private readonly TrayIcon _trayIcon = new();
    private System.Drawing.Icon? _icon;

    public TaskbarIcon()
    {
        _trayIcon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp && LeftClickCommand?.CanExecute(null) == true)
                LeftClickCommand.Execute(null);
        };
    }

    public string ToolTipText
    {
        get => _trayIcon.ToolTip;
        set
        {
            _trayIcon.ToolTip = value;
            if (_trayIcon.IsCreated) _trayIcon.UpdateToolTip(value);
        }
    }

    public System.Drawing.Icon? Icon
    {
        get => _icon;
        set
        {
            _icon = value;
            _trayIcon.Icon = value?.Handle ?? 0;
            if (_trayIcon.IsCreated) _trayIcon.UpdateIcon(_trayIcon.Icon);
        }
    }

    public ICommand? LeftClickCommand { get; set; }

    /// <summary>Puts the icon in the tray now, since no XAML tree will; optionally in efficiency mode.</summary>
    public void ForceCreate(bool enablesEfficiencyMode = true)
    {
        _trayIcon.Create();
        if (enablesEfficiencyMode) EfficiencyModeUtilities.SetEfficiencyMode(true);
    }

    public void Dispose() => _trayIcon.Dispose();
}
