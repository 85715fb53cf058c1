/*
 * Shows a popup in the bottom-right corner of the work area and fades it in over 250 ms. After
 * four seconds the timer fades it out, and the window closes once that fade completes. Threat
 * toasts get an orange-red title.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuadaBex.UI.Services;

namespace QuadaBex.UI.Views;

public partial class ToastWindow : Window
{
    private readonly DispatcherTimer _closeTimer = new()
    {
        Interval = TimeSpan.FromSeconds(4)
    };

    public ToastWindow(string title, string message, NotificationKind kind)
    {
        InitializeComponent();
        ToastTitle.Text = title;
        ToastMessage.Text = message;
        if (kind == NotificationKind.Threat)
        {
            ToastTitle.Foreground = Brushes.OrangeRed;
        }

        _closeTimer.Tick += (_, _) => CloseToast();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var workArea = SystemParameters.WorkArea;
        // Leaves a 16 px margin inside the work area, which excludes the taskbar. For example,
        // with Right 1920 and Width 360, Left becomes 1544.
        Left = workArea.Right - Width - 16;
        Top = workArea.Bottom - Height - 16;

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250));
        BeginAnimation(OpacityProperty, fadeIn);
        _closeTimer.Start();
    }

    private void CloseToast()
    {
        // Stopping the timer keeps the fade-out from starting again on later ticks.
        _closeTimer.Stop();
        // The fade starts from the current opacity, so a toast still fading in does not jump.
        var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(250));
        fadeOut.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fadeOut);
    }
}
