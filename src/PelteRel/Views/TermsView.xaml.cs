/*
 * Acceptance page that prefills the email and display name from SettingsStore, renders
 * TermsContent into SectionsHost, and checks the email as the user types. Accepting stores the
 * trimmed email and name, records SettingsStore.CurrentTermsVersion as the accepted version, and
 * navigates to MainPage. Declining exits the application. The email error stays hidden until the
 * field has been edited or Accept has been pressed.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using PelteRel.Services;

namespace PelteRel.Views;

public sealed partial class TermsView : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// Keeps the error hidden for a prefilled or empty field until the user edits it or presses
    /// Accept.
    /// </summary>
    private bool _emailTouched;

    public TermsView()
    {
        this.InitializeComponent();
        var existing = SettingsStore.AnalyticsUserEmail;
        // When the stored email equals the admin fallback address, the box starts empty so the
        // user is not shown that address as their own.
        EmailBox.Text = existing == SettingsStore.AdminFallbackEmail ? string.Empty : existing;
        DisplayNameBox.Text = SettingsStore.UserDisplayName;
        BuildSections();
    }

    private void BuildSections()
    {
        // Title
        SectionsHost.Children.Add(new TextBlock
        {
            Text = TermsContent.Title,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
        });
        // The negative top margin of 14 pulls the subtitle up toward the title, reducing the gap
        // SectionsHost would otherwise leave between them.
        SectionsHost.Children.Add(new TextBlock
        {
            Text = TermsContent.Subtitle,
            FontSize = 11,
            Opacity = 0.6,
            Margin = new Microsoft.UI.Xaml.Thickness(0, -14, 0, 0),
        });

        // Each section gets its own StackPanel, so its heading and body keep a 4-pixel gap
        // regardless of SectionsHost's spacing.
        foreach (var (number, title, body) in TermsContent.Sections)
        {
            var panel = new StackPanel { Spacing = 4 };

            panel.Children.Add(new TextBlock
            {
                Text = $"{number}. {title}",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Opacity = 0.9,
            });

            panel.Children.Add(new TextBlock
            {
                Text = body,
                FontSize = 11,
                Opacity = 0.75,
                LineHeight = 17,
                TextWrapping = TextWrapping.Wrap,
            });

            SectionsHost.Children.Add(panel);
        }
    }

    private void OnEmailChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        _emailTouched = true;
        UpdateEmailErrorVisibility();
    }

    private void UpdateEmailErrorVisibility()
    {
        var valid = SettingsStore.IsEmailValid(EmailBox.Text);
        EmailError.Visibility = _emailTouched && !valid
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnPrivacyPolicyClick(object sender, RoutedEventArgs e)
    {
        var dialog = new PrivacyPolicyDialog
        {
            XamlRoot = this.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {
        // Only hard gate on email — display name is optional.
        _emailTouched = true;
        // Returning early writes no settings and does not navigate; the error appears because
        // _emailTouched was just set.
        if (!SettingsStore.IsEmailValid(EmailBox.Text))
        {
            UpdateEmailErrorVisibility();
            return;
        }

        // All three settings are written before Frame.Navigate leaves this page.
        SettingsStore.AnalyticsUserEmail = EmailBox.Text.Trim();
        SettingsStore.UserDisplayName = DisplayNameBox.Text.Trim();
        SettingsStore.AcceptedTermsVersion = SettingsStore.CurrentTermsVersion;
        Frame.Navigate(typeof(MainPage));
    }

    private void OnDeclineClick(object sender, RoutedEventArgs e)
    {
        // Declining ends the whole application rather than returning to an earlier page.
        Application.Current.Exit();
    }

}
