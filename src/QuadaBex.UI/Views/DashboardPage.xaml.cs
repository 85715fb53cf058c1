/*
 * Code-behind for a WPF user control; construction only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace QuadaBex.UI.Views;

public partial class DashboardPage : UserControl
{
    public DashboardPage()
    {
        InitializeComponent();
    }
}
