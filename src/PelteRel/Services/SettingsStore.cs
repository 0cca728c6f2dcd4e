using Windows.Storage;

namespace PelteRel.Services;

/// <summary>Persisted app preferences: terms acceptance, analytics email opt-in, and the saved chair.</summary>
internal static class SettingsStore
{
    public const string CurrentTermsVersion = "1.0";

    public const string AdminFallbackEmail = "admin@company.example";

    private const string AcceptedTermsVersionKey = "acceptedTermsVersion";
    private const string AnalyticsUserEmailKey = "analyticsUserEmail";
    private const string UserDisplayNameKey = "userDisplayName";
    private const string LastChairAddressKey = "lastChairBluetoothAddress";

    /// <summary>
    /// Every property reads and writes through the package's local settings container.
    /// </summary>
    private static ApplicationDataContainer Settings => ApplicationData.Current.LocalSettings;

    public static string AcceptedTermsVersion
    {
        // Missing or non-string values read as empty.
        get => Settings.Values[AcceptedTermsVersionKey] as string ?? string.Empty;
        set => Settings.Values[AcceptedTermsVersionKey] = value;
    }

    public static string AnalyticsUserEmail
    {
        get => Settings.Values[AnalyticsUserEmailKey] as string ?? string.Empty;
        set => Settings.Values[AnalyticsUserEmailKey] = value;
    }

    public static string UserDisplayName
    {
        get => Settings.Values[UserDisplayNameKey] as string ?? string.Empty;
        set => Settings.Values[UserDisplayNameKey] = value;
    }

    /// <summary>Bluetooth address of the last-connected chair, used to retarget the tray on next launch.</summary>
    public static ulong? LastChairAddress
    {
        // The address is stored as a decimal string. A missing or unparsable value reads as null.
        get => Settings.Values[LastChairAddressKey] is string s && ulong.TryParse(s, out var v) ? v : null;
        set
        {
            if (value is ulong v)
            {
                Settings.Values[LastChairAddressKey] = v.ToString();
            }
            else
            {
                // Assigning null removes the key rather than storing an empty value.
                Settings.Values.Remove(LastChairAddressKey);
            }
        }
    }

    /// <summary>
    /// This is an exact string match, so changing CurrentTermsVersion requires acceptance again.
    /// Unset storage reads as empty and never matches.
    /// </summary>
    public static bool HasAcceptedCurrentTerms => AcceptedTermsVersion == CurrentTermsVersion;

    /// <summary>Loose RFC-5322-ish check — checkbox gating only, never used as an account key.</summary>
    public static bool IsEmailValid(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        // Only the first '@' is located. Any dot after it passes, so "a@b." is accepted.
        var trimmed = email.Trim();
        var atIndex = trimmed.IndexOf('@');
        if (atIndex < 0)
        {
            return false;
        }

        // Require a dot in the domain part — blocks "foo@bar".
        return trimmed.IndexOf('.', atIndex + 1) >= 0;
    }
}
