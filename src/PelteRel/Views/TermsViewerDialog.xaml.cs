/*
 * Builds the same TermsContent layout as TermsView inside a ContentDialog, with no inputs and no
 * acceptance state. The sections are built once, in the constructor.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelteRel.Views;

/// <summary>
/// In-app preview of the terms of service. Shows the full section
/// content in a scrollable dialog.
/// </summary>
public sealed partial class TermsViewerDialog : ContentDialog
{
    public TermsViewerDialog()
    {
        this.InitializeComponent();
        BuildSections();
    }

    private void BuildSections()
    {
        SectionsHost.Children.Add(new TextBlock
        {
            Text = TermsContent.Title,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
        });
        // The -12 top margin differs from TermsView's -14, so here the subtitle sits 2 pixels
        // further below the title.
        SectionsHost.Children.Add(new TextBlock
        {
            Text = TermsContent.Subtitle,
            FontSize = 11,
            Opacity = 0.6,
            Margin = new Microsoft.UI.Xaml.Thickness(0, -12, 0, 0),
        });

        // Each entry becomes its own StackPanel, so heading and body keep a 4-pixel gap while
        // SectionsHost sets the spacing between sections.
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
}
