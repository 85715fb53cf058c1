/*
 * Builds a tray icon whose menu and double-click reopen the given window, run the view model's
 * quick scan command or call the supplied exit action. ShowBalloon shows a tip directly, while
 * MinimizeToTray sends its message through NotificationService to whatever handles Notify. Dispose
 * hides the icon before releasing it.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using QuadaBex.UI.ViewModels;

namespace QuadaBex.UI.Services;

/// <summary>The tray icon: opens the window, starts a quick scan, exits, and shows balloons.</summary>
public sealed class TrayIconService : IDisposable
{
    private readonly Window _window;
    private readonly NotificationService _notifications;
    private readonly NotifyIcon _notifyIcon;

    public TrayIconService(Window window, MainViewModel viewModel, NotificationService notifications, Action exit)
    {
        _window = window;
        _notifications = notifications;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowWindow());
        menu.Items.Add("Quick scan", null, (_, _) =>
        {
            // CanExecute is checked first, so a click while the command can't run does nothing.
            if (viewModel.QuickScanCommand.CanExecute(null))
                viewModel.QuickScanCommand.Execute(null);
        });
        menu.Items.Add("Exit", null, (_, _) => exit());

        _notifyIcon = new NotifyIcon
        {
            Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "gsguard_logo.ico")),
            Text = "QuadaBex",
            ContextMenuStrip = menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => ShowWindow();
    }

    public void ShowBalloon(string title, string message, ToolTipIcon icon) =>
        _notifyIcon.ShowBalloonTip(4000, title, message, icon);

    /// <summary>Called once the window is hidden, to tell the user the program keeps running.</summary>
    public void MinimizeToTray() =>
        _notifications.Show("QuadaBex", "QuadaBex is still running in the tray.", NotificationKind.Info);

    private void ShowWindow()
    {
        // Show comes first because the window may have been hidden. Setting the state then
        // restores it from minimized, and Activate brings it to the front.
        _window.Show();
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void Dispose()
    {
        // Hiding the icon before disposing it removes it from the tray at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}
