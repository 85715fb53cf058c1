/*
 * Partial WPF user control whose constructor builds its elements from the paired XAML.
 */
using System.Windows.Controls;

namespace QuadaBex.UI.Views;

public partial class QuarantinePage : UserControl
{
    public QuarantinePage()
    {
        InitializeComponent();
    }
}
