/*
 * WPF user control code-behind; InitializeComponent applies the paired XAML before use.
 */
using System.Windows.Controls;

namespace QuadaBex.UI.Views;

public partial class RoadmapPage : UserControl
{
    public RoadmapPage()
    {
        InitializeComponent();
    }
}
