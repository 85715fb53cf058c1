/*
 * Code-behind for a WPF user control; its constructor loads the paired XAML markup.
 */
using System.Windows.Controls;

namespace QuadaBex.UI.Views;

public partial class ActivityPage : UserControl
{
    public ActivityPage()
    {
        InitializeComponent();
    }
}
