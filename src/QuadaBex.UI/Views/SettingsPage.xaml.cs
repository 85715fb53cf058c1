/*
 * Partial WPF user control; construction loads its XAML and adds no further logic.
 */
using System.Windows.Controls;

namespace QuadaBex.UI.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
    }
}
