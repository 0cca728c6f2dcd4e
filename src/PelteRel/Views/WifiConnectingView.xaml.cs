/*
 * The code-behind only initializes its XAML and holds no logic or state.
 */
using Microsoft.UI.Xaml.Controls;

namespace PelteRel.Views;

public sealed partial class WifiConnectingView : UserControl
{
    public WifiConnectingView()
    {
        this.InitializeComponent();
    }
}
