/*
 * Holds a fixed privacy policy as constant text and an ordered array of numbered sections, and
 * shows it in a ContentDialog. When the dialog is constructed, it loads its XAML and then builds a
 * title, a subtitle and one small panel per section into SectionsHost. All wording lives in
 * PrivacyPolicyContent, so changing the policy means editing strings, not layout code.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelteRel.Views;

/// <summary>
/// Holds only data and is read only by BuildSections.
/// </summary>
internal static class PrivacyPolicyContent
{
    /// <summary>
    /// Rendered as the dialog's first text block, with the subtitle below it.
    /// </summary>
    public const string Title = "ZENDAREN PRIVACY POLICY";
    /// <summary>
    /// Fixed text that must be edited by hand along with the sections.
    /// </summary>
    public const string Subtitle = "Last updated: April 2026";

    /// <summary>
    /// Array order is display order. Number is shown as written and is not computed from position,
    /// so inserting or reordering sections means renumbering them and updating any "Section N"
    /// references inside bodies. Each body is a raw string literal: the closing quotes' indentation
    /// is removed from every line, and the remaining line breaks and blank lines appear unchanged
    /// in the rendered text.
    /// </summary>
    public static readonly (string Number, string Header, string Body)[] Sections =
    [
        ("1", "WHO WE ARE",
            """
            Zendaren Inc. ("Zendaren", "we", "us", "our") is incorporated in Delaware, United States. We operate the Pelterel application and related services ("the App") as a companion to the Zendaren Pro chair.

            For questions about this Privacy Policy, please contact us at legal@zendaren.example.
            """),

        ("2", "INFORMATION WE COLLECT",
            """
            We collect the following types of personal data:

            • Email address — required during setup for warranty registration and to attribute your chair usage data to your account
            • Display name — optionally provided during setup, used for leaderboards and in-app personalisation
            • Chair usage data — posture events, movement patterns, sitting and standing durations, and related analytics collected from your Zendaren Pro chair
            • Chair serial number — used to identify and associate your chair's data with your account
            • App and firmware version — collected to support troubleshooting and software updates
            """),

        ("3", "HOW WE USE YOUR INFORMATION",
            """
            We use the information we collect to:

            • Operate the App and connect it to your chair
            • Display movement analytics and posture data to you
            • Attribute chair usage to your account for historical analysis
            • Display your name on leaderboards and rankings (if a display name is provided)
            • Diagnose technical issues and improve the product
            • Send service-related communications (if an email address is provided)
            """),

        ("4", "LEGAL BASIS FOR PROCESSING",
            """
            Where the General Data Protection Regulation (GDPR) applies, we process your personal data on the following legal bases:

            • Performance of contract — to deliver the core functionality of the App, including chair connectivity, analytics, and warranty registration. This includes your email address, which is required to register your product and associate your usage data with your account
            • Legitimate interests — to improve the product, ensure security, and diagnose issues, where these interests are not overridden by your rights
            • Consent — for optional profile information such as your display name, which you may withdraw at any time by contacting us
            """),

        ("5", "DATA SHARING",
            """
            We do not sell your personal data.

            We share data with the following service provider acting as a data processor on our behalf:

            • Chair data platform — chair usage events are transmitted to and stored on a secure server operated by our technology partner. This service processes data solely on our instructions.

            We may also disclose personal data where required to do so by law, or to protect the rights, property, or safety of Zendaren Inc., our users, or others.
            """),

        ("6", "DATA RETENTION",
            """
            We retain your personal data for as long as necessary to provide the App and fulfil the purposes described in this policy:

            • Chair usage data is retained for the duration of your service relationship and for up to three years thereafter for analytics and product improvement purposes
            • Account information (email, display name) is retained while your account is active and for a reasonable period following closure

            You may request deletion of your personal data at any time — see Section 7.
            """),

        ("7", "YOUR RIGHTS",
            """
            Depending on where you are located, you may have the following rights in respect of your personal data:

            • Right to access — request a copy of the personal data we hold about you
            • Right to rectification — request correction of inaccurate or incomplete data
            • Right to erasure — request deletion of your personal data
            • Right to restriction — request that we limit how we use your data
            • Right to data portability — request your data in a structured, machine-readable format
            • Right to object — object to processing based on legitimate interests
            • Right to withdraw consent — where processing is based on consent, withdraw it at any time
            • Right to lodge a complaint — with the data protection authority in your country

            To exercise any of these rights, contact us at legal@zendaren.example, or contact our EU/EEA/UK/Swiss Representative as set out in Section 8.
            """),

        ("8", "EU/EEA, UK AND SWITZERLAND — DATA PROTECTION REPRESENTATIVE",
            """
            Zendaren Inc. is based outside the European Union. In accordance with Article 27 of the GDPR and equivalent provisions under UK and Swiss data protection law, we have appointed Data Protection Representative Limited (trading as DataRep) as our Data Protection Representative in the EU/EEA, UK, and Switzerland.

            If you are located in the EU/EEA, UK, or Switzerland and wish to exercise your data protection rights, or have questions about how we process your personal data, you may contact DataRep directly:

            • Email: datarequest@datarep.com
              (quote "Zendaren Inc." in the subject line)

            • Web form: www.datarep.com/data-request

            • Post: Write to DataRep at the address for your country, available at www.datarep.com. Please mark all correspondence to 'DataRep' and not 'Zendaren Inc.' — correspondence not addressed to DataRep may not reach us.

            DataRep's registered address:
            Data Protection Representative Limited (trading as DataRep)
            77 Camden Street Lower, Dublin, D02 XE80, Ireland

            Please note that DataRep is our representative for data protection enquiries only and is not able to assist with questions about our products or services.
            """),

        ("9", "SECURITY",
            """
            We implement reasonable technical and organisational measures to protect your personal data against unauthorised access, loss, disclosure, or misuse. However, no method of transmission over the internet or electronic storage is completely secure, and we cannot guarantee absolute security.
            """),

        ("10", "CHILDREN'S PRIVACY",
            """
            The App is not directed at children under the age of 13. We do not knowingly collect personal data from children. If you believe we have inadvertently collected data from a child, please contact us at legal@zendaren.example and we will delete it promptly.
            """),

        ("11", "CHANGES TO THIS POLICY",
            """
            We may update this Privacy Policy from time to time. Where changes are material, we will notify you via the App or by email. The date at the top of this policy reflects when it was last updated. Continued use of the App after changes take effect constitutes acknowledgement of the updated policy.
            """),

        ("12", "CONTACT US",
            """
            For general privacy enquiries:

            Zendaren Inc.
            legal@zendaren.example
            zendaren.example

            For EU/EEA/UK/Swiss data protection matters, please use the DataRep contact details in Section 8.
            """),
    ];
}

public sealed partial class PrivacyPolicyDialog : ContentDialog
{
    public PrivacyPolicyDialog()
    {
        // Must run before BuildSections, because SectionsHost exists only after the XAML is
        // loaded.
        InitializeComponent();
        // Runs once per dialog, and a second call would append every block again.
        BuildSections();
    }

    private void BuildSections()
    {
        // Bold 13-point title, above the 11-point text used for everything else.
        SectionsHost.Children.Add(new TextBlock
        {
            Text = PrivacyPolicyContent.Title,
            FontSize = 13,
            FontWeight = FontWeights.Bold
        });

        // The -12 top margin pulls the subtitle up toward the title and offsets part of any
        // spacing SectionsHost puts between children.
        SectionsHost.Children.Add(new TextBlock
        {
            Text = PrivacyPolicyContent.Subtitle,
            FontSize = 11,
            Opacity = 0.6,
            Margin = new Thickness(0, -12, 0, 0)
        });

        // Each tuple is unpacked into a separate StackPanel, so a header and its body sit 4 units
        // apart, while SectionsHost's own spacing separates sections.
        foreach (var (number, header, body) in PrivacyPolicyContent.Sections)
        {
            var panel = new StackPanel { Spacing = 4 };

            // For ("3", "HOW WE USE YOUR INFORMATION") the header reads "3. HOW WE USE YOUR
            // INFORMATION".
            panel.Children.Add(new TextBlock
            {
                Text = $"{number}. {header}",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Opacity = 0.9
            });

            // The body is plain wrapped text with a fixed 17 line height. Bullets and paragraph
            // breaks come only from the literal's characters, and addresses in it are not
            // clickable.
            panel.Children.Add(new TextBlock
            {
                Text = body,
                FontSize = 11,
                Opacity = 0.75,
                LineHeight = 17,
                TextWrapping = TextWrapping.Wrap
            });

            // The panel is added only after both of its blocks are in place.
            SectionsHost.Children.Add(panel);
        }
    }
}
