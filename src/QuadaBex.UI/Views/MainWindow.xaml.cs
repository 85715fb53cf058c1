/*
 * Hosts one shared view model behind six pages, which are created once and swapped into PageHost
 * whenever SelectedSection changes. Notifications requested by the view model appear as toast
 * windows owned by this window. If a toast cannot be created or shown, the message goes to the
 * notification service, whose Notify event shows a tray balloon instead. Closing the window hides
 * it to the tray when MinimizeToTray is on, unless ExitApplication started the close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using QuadaBex.Core;
using QuadaBex.UI.Services;
using QuadaBex.UI.ViewModels;

namespace QuadaBex.UI.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly NotificationService _notifications = new();
    private readonly DashboardPage _dashboardPage;
    private readonly ScanPage _scanPage;
    private readonly QuarantinePage _quarantinePage;
    private readonly ActivityPage _activityPage;
    private readonly RoadmapPage _roadmapPage;
    private readonly SettingsPage _settingsPage;
    private TrayIconService? _tray;
    /// <summary>
    /// Set only by ExitApplication. It tells OnClosing to let the close go ahead, and tells
    /// OnClosed that the tray and view model are already disposed.
    /// </summary>
    private bool _isExiting;

    public MainWindow()
    {
        InitializeComponent();
        SetWindowIcon();
        _viewModel = new MainViewModel(new SecurityService(AppContext.BaseDirectory));
        DataContext = _viewModel;

        // All pages share the view model, so a page swap keeps each page's bound state.
        _dashboardPage = new DashboardPage { DataContext = _viewModel };
        _scanPage = new ScanPage { DataContext = _viewModel };
        _quarantinePage = new QuarantinePage { DataContext = _viewModel };
        _activityPage = new ActivityPage { DataContext = _viewModel };
        _roadmapPage = new RoadmapPage { DataContext = _viewModel };
        _settingsPage = new SettingsPage { DataContext = _viewModel };

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // The handler above reacts only to later changes, so the first page is set here directly.
        SetPage(_viewModel.SelectedSection);
        // ExitApplication is passed as a callback so the tray can end the app through the same
        // path.
        _tray = new TrayIconService(this, _viewModel, _notifications, ExitApplication);
        _notifications.Notify += (title, message, kind) =>
        {
            // Threat notifications get a warning balloon icon; all other kinds get the info icon.
            var icon = kind == NotificationKind.Threat ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info;
            _tray?.ShowBalloon(title, message, icon);
        };
        _viewModel.NotificationRequested += OnNotificationRequested;
    }

    private void SetWindowIcon()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "gsguard_logo.ico");
        // Without the file, the window keeps its default icon.
        if (!File.Exists(iconPath))
        {
            return;
        }

        using var icon = new System.Drawing.Icon(iconPath);
        Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(32, 32));
    }

    public void ExitApplication()
    {
        // This must be set before Close, or OnClosing would cancel the close and hide the window
        // instead.
        _isExiting = true;
        _tray?.Dispose();
        _viewModel.Dispose();
        Close();
    }

    private void OnNotificationRequested(string title, string message, NotificationKind kind)
    {
        try
        {
            var toast = new ToastWindow(title, message, kind)
            {
                Owner = this
            };
            toast.Show();
        }
        catch
        {
            _notifications.Show(title, message, kind);
        }
    }

    private void OnFooterLinkNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute opens the URI with its default handler. If this throws, the failure
            // is swallowed and the event stays unhandled.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        catch
        {
        }
    }

    private void OnNavClick(object sender, RoutedEventArgs e)
    {
        // Nav buttons carry a section name in Tag. Buttons without a string Tag do nothing.
        if (sender is Button btn && btn.Tag is string tag)
        {
            _viewModel.SelectedSection = tag;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.SelectedSection))
        {
            SetPage(_viewModel.SelectedSection);
        }
    }

    private void SetPage(string section)
    {
        // Any unmatched name, including an empty string, shows the dashboard.
        PageHost.Content = section switch
        {
            "Scan" => _scanPage,
            "Quarantine" => _quarantinePage,
            "Activity" => _activityPage,
            "Roadmap" => _roadmapPage,
            "Settings" => _settingsPage,
            _ => _dashboardPage
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // With MinimizeToTray on, a normal close only hides the window and the app keeps running.
        if (_viewModel.MinimizeToTray && !_isExiting)
        {
            e.Cancel = true;
            Hide();
            _tray?.MinimizeToTray();
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.NotificationRequested -= OnNotificationRequested;
        // A close that did not come through ExitApplication releases the tray icon and services
        // here.
        if (!_isExiting)
        {
            _tray?.Dispose();
            _viewModel.Dispose();
        }
        base.OnClosed(e);
    }
}
