// Stand-in for Microsoft.Win32.SystemEvents, whose served package throws
// PlatformNotSupportedException off Windows. Power changes come from Simulate, not the OS.
namespace Microsoft.Win32;

public enum PowerModes
{
    Resume = 1,
    Suspend = 3,
}

public sealed class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}

public delegate void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e);

public static class SystemEvents
{
    public static event PowerModeChangedEventHandler? PowerModeChanged;

    /// <summary>Raises PowerModeChanged off the caller's thread, as the OS's event thread does.</summary>
    public static Task SimulatePowerModeChanged(PowerModes mode) =>
        Task.Run(() => PowerModeChanged?.Invoke(typeof(SystemEvents), new PowerModeChangedEventArgs(mode)));
}
