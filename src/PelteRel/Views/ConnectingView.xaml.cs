/*
 * Code-behind for the connecting screen; the constructor only loads its XAML layout.
 */
using Microsoft.UI.Xaml.Controls;

namespace PelteRel.Views
{
    public sealed partial class ConnectingView : UserControl
    {
        public ConnectingView() => InitializeComponent();
    }
}
