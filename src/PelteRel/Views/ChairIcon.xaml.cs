/*
 * Code-behind for the chair icon user control, which only loads its XAML.
 */
using Microsoft.UI.Xaml.Controls;

namespace PelteRel.Views
{
    public sealed partial class ChairIcon : UserControl
    {
        public ChairIcon()
        {
            InitializeComponent();
        }
    }
}
