/*
 * Holds the fixed terms-of-service text that TermsView and TermsViewerDialog both render. Each
 * view builds a bold Title heading, then a dimmed Subtitle pulled upward by a negative top margin,
 * then one stacked heading and body pair per entry of Sections, in array order. Because both views
 * read the same members, editing text here changes the acceptance page and the viewer dialog
 * together. The strings go straight into TextBlock.Text without parsing, so formatting is limited
 * to what plain text with line breaks and bullet characters can show.
 */
namespace PelteRel.Views;

/// <summary>
/// Section content for the software terms of service, exposed as
/// (number, title, body) tuples.
/// </summary>
internal static class TermsContent
{
    /// <summary>
    /// Each view places this as the first child of its SectionsHost, at font size 13 and bold
    /// weight, above the Subtitle. It is assigned to a TextBlock as-is, so casing and wording
    /// appear exactly as written here. Neither view upper-cases or otherwise reformats it, so
    /// changing the casing here changes the casing on screen. As a const, its value is compiled
    /// into each place that reads it. Both readers are in this assembly, so they pick up a change
    /// on the next build.
    /// </summary>
    public const string Title = "ZENDAREN SOFTWARE TERMS OF SERVICE";
    /// <summary>
    /// The subtitle is display text only. TermsView records SettingsStore.CurrentTermsVersion on
    /// accept, so changing this line does not change what gets stored.
    /// </summary>
    public const string Subtitle = "Version 1.0.0 — April 2026";

    /// <summary>
    /// Entries are shown in array order and are not sorted by Number. Number is a string printed
    /// verbatim before the title as "{Number}. {Title}", so ("1", "ACCEPTANCE OF TERMS", ...)
    /// renders as "1. ACCEPTANCE OF TERMS". It is not derived from the index, so inserting or
    /// removing an entry means renumbering the later ones by hand to keep the shown sequence
    /// continuous. Bodies rely on literal layout: "\n\n" leaves a blank line between paragraphs, a
    /// single "\n" separates bullet lines, and each bullet is an ordinary character. Because the
    /// field is static readonly, the array reference cannot be reassigned, but individual elements
    /// can still be replaced at run time.
    /// </summary>
    public static readonly (string Number, string Title, string Body)[] Sections =
    {
        ("1", "ACCEPTANCE OF TERMS",
            "By downloading, installing, or using the Pelterel application " +
            "(\"the App\"), you agree to be bound by these Terms of Service " +
            "(\"Terms\"). If you are accepting on behalf of a company or other legal " +
            "entity, you represent that you have authority to bind that entity to " +
            "these Terms.\n\n" +
            "If you do not agree to these Terms, do not use the App."),
        ("2", "ABOUT THE APP",
            "The Zendaren App is a companion application for the Zendaren Pro chair. " +
            "It connects to your chair via Bluetooth to display posture data, " +
            "movement analytics, and chair controls. The App is currently available " +
            "for macOS, with Windows support coming soon.\n\n" +
            "Hardware products sold by Zendaren are subject to a separate hardware " +
            "warranty policy available at zendaren.example."),
        ("3", "YOUR ACCOUNT",
            "To use the App, you are required to provide a valid email address " +
            "during setup. This email is used for warranty registration and to " +
            "associate your chair's usage data with your account.\n\n" +
            "You are responsible for:\n\n" +
            "• Providing accurate and current information when registering\n" +
            "• Maintaining the confidentiality of your login credentials\n" +
            "• All activity that occurs under your account\n\n" +
            "Please notify us immediately at support@zendaren.example if you suspect " +
            "unauthorised access to your account."),
        ("4", "ACCEPTABLE USE",
            "You agree to use the App only for its intended purpose and in " +
            "compliance with applicable laws. You must not:\n\n" +
            "• Reverse engineer, decompile, or disassemble the App\n" +
            "• Attempt to gain unauthorised access to any system or network " +
            "connected to the App\n" +
            "• Use the App in any way that could damage, disable, or impair its " +
            "functionality\n" +
            "• Resell or sublicense access to the App without our written consent"),
        ("5", "SUBSCRIPTION AND PAYMENT",
            "Certain features of the App may require a paid subscription. Where " +
            "applicable:\n\n" +
            "• Subscription fees and billing terms will be presented clearly before " +
            "purchase\n" +
            "• Fees are charged in advance on a recurring basis unless otherwise " +
            "stated\n\n" +
            "We reserve the right to change subscription pricing with reasonable " +
            "notice."),
        ("6", "INTELLECTUAL PROPERTY",
            "The App, including all software, design, content, and analytics " +
            "features, is owned by Zendaren Inc. and protected by applicable " +
            "intellectual property laws. These Terms do not transfer any ownership " +
            "rights to you. You are granted a limited, non-exclusive, " +
            "non-transferable licence to use the App for its intended purpose."),
        ("7", "PRIVACY AND DATA",
            "Your use of the App is subject to our Privacy Policy, accessible within " +
            "the App and at zendaren.example. By using the App, you consent to the " +
            "collection and use of your data as described in that policy.\n\n" +
            "If you are located in the European Union, European Economic Area, UK, " +
            "or Switzerland, our Data Protection Representative can be contacted at " +
            "the details provided in our Privacy Policy."),
        ("8", "DISCLAIMERS",
            "The App is provided \"as is\" without warranties of any kind, express " +
            "or implied. We do not warrant that:\n\n" +
            "• The App will be uninterrupted or error-free\n" +
            "• Any data or analytics provided by the App are suitable for medical or " +
            "clinical use\n\n" +
            "The App is intended to support healthy movement habits and is not a " +
            "medical device. Do not rely on App data for medical decisions."),
        ("9", "LIMITATION OF LIABILITY",
            "To the fullest extent permitted by applicable law, Zendaren Inc. shall " +
            "not be liable for any indirect, incidental, special, or consequential " +
            "damages arising out of or related to your use of the App, even if we " +
            "have been advised of the possibility of such damages.\n\n" +
            "Our total liability to you for any claim arising under these Terms " +
            "shall not exceed the amount you paid to us in the twelve months " +
            "preceding the claim.\n\n" +
            "Nothing in these Terms limits liability that cannot be excluded under " +
            "applicable law, including consumer protection rights where applicable."),
        ("10", "TERMINATION",
            "We may suspend or terminate your access to the App at any time if you " +
            "breach these Terms or if we discontinue the App with reasonable notice. " +
            "You may stop using the App at any time.\n\n" +
            "Upon termination, provisions of these Terms that by their nature should " +
            "survive will continue to apply, including intellectual property rights, " +
            "disclaimers, and limitation of liability."),
        ("11", "CHANGES TO THESE TERMS",
            "We may update these Terms from time to time. We will notify you of " +
            "material changes via the App or by email. Continued use of the App " +
            "after changes take effect constitutes acceptance of the updated Terms."),
        ("12", "GOVERNING LAW",
            "These Terms are governed by the laws of the State of Delaware, United " +
            "States, without regard to conflict of law principles. Any disputes " +
            "arising under these Terms shall be resolved in the courts of Delaware, " +
            "unless applicable local law requires otherwise."),
        ("13", "CONTACT US",
            "Zendaren Inc.\n" +
            "legal@zendaren.example\n" +
            "zendaren.example"),
    };
}
