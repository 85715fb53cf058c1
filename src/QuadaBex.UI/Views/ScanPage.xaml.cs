/*
 * Code-behind for a WPF user control; its constructor loads the XAML-declared layout.
 */
using System.Windows.Controls;

namespace QuadaBex.UI.Views;

public partial class ScanPage : UserControl
{
    public ScanPage()
    {
        InitializeComponent();
    }
}
