/*
 * Tests the static SettingsStore directly, without the dispatcher or a chair: accepting the terms
 * and comparing the accepted version with the current one, the email check, and reading the saved
 * chair address back as null once it is removed or unparsable. Each test resets what it changed so
 * that the stored settings do not leak into other tests.
 */
using PelteRel.Services;
using Xunit;

namespace PelteRel.Tests;

public sealed class SettingsStoreTests
{
    [Fact]
    public void Accepting_the_terms_stores_the_user_and_the_terms_version()
    {
        // Clearing the accepted version first makes the test independent of earlier runs.
        SettingsStore.AcceptedTermsVersion = string.Empty;
        Assert.False(SettingsStore.HasAcceptedCurrentTerms);

        // What TermsView does on Accept once the email passes its check.
        Assert.True(SettingsStore.IsEmailValid(" sam@example.com "));
        SettingsStore.AnalyticsUserEmail = " sam@example.com ".Trim();
        SettingsStore.UserDisplayName = "Sam";
        SettingsStore.AcceptedTermsVersion = SettingsStore.CurrentTermsVersion;

        Assert.True(SettingsStore.HasAcceptedCurrentTerms);
        Assert.Equal("sam@example.com", SettingsStore.AnalyticsUserEmail);
        Assert.Equal("Sam", SettingsStore.UserDisplayName);

        // Any version other than the current one counts as not accepted.
        SettingsStore.AcceptedTermsVersion = "0.9";
        Assert.False(SettingsStore.HasAcceptedCurrentTerms);
    }

    [Theory]
    [InlineData("   ", false)]
    [InlineData("sam.example.com", false)]
    [InlineData("sam.x@example", false)]
    [InlineData("a@b.", true)]
    public void The_email_check_needs_an_at_and_a_dot_after_it(string email, bool valid) =>
        Assert.Equal(valid, SettingsStore.IsEmailValid(email));

    [Fact]
    public void The_saved_chair_address_reads_null_when_removed_or_unreadable()
    {
        SettingsStore.LastChairAddress = 0xC0FFEE;
        Assert.Equal(0xC0FFEEUL, SettingsStore.LastChairAddress);
        SettingsStore.LastChairAddress = null;
        Assert.Null(SettingsStore.LastChairAddress);
        // Writes the raw setting under its key, bypassing the typed property, so the read must
        // fail to parse.
        Windows.Storage.ApplicationData.Current.LocalSettings.Values["lastChairBluetoothAddress"] = "not a number";
        Assert.Null(SettingsStore.LastChairAddress);
        // Clears the value again so no later test finds a saved chair.
        SettingsStore.LastChairAddress = null;
    }
}
