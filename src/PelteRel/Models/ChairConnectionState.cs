namespace PelteRel.Models;

/// <summary>
/// Observable lifecycle for a single chair's connection: scanning, connecting, Wi-Fi
/// check and setup, ready, and firmware updating.
/// </summary>
/// <remarks>
/// The enum must be declared at namespace level, not nested inside another type — the
/// XAML type-info generator builds a fully-qualified name from <c>t.DeclaringType</c>,
/// which produces a corrupt internal type name for nested enums and fails downstream
/// dictionary generation with "An item with the same key has already been added".
/// </remarks>
internal enum ChairConnectionState
{
    /// <summary>
    /// Unavailable is 0, so a default-initialized field reads as Unavailable; the rest follow the
    /// lifecycle order in the summary.
    /// </summary>
    Unavailable,
    Disconnected,
    Scanning,
    Connecting,
    CheckingWifi,
    WifiSetup,
    WifiConnecting,
    Ready,
    OtaUpdating,
}
